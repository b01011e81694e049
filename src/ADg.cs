/// <summary>
/// Empty public class whose parameterless constructor does nothing.
/// </summary>
public class ADg
{
    public ADg()
    {

    }
}
