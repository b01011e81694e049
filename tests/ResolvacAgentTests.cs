using Microsoft.Exchange.Data.Transport;
using ResolvacAgents;
using Xunit;

// Needs the directory stand-in started with its sample: stubs/directory/start
public class ResolvacAgentTests
{
    private static ResolvacAgent NewAgent()
    {
        return (ResolvacAgent)new ResolvacFactory().CreateAgent(new SmtpServer());
    }

    [Fact]
    public void LooksUpContactDisplayName()
    {
        Assert.Equal("Alice Partner", NewAgent().GetContactDisplayName("alice@partner.test"));
        Assert.Equal("", NewAgent().GetContactDisplayName("nobody@partner.test"));
    }

    [Fact]
    public void FilterSpecialsMatchLiterally()
    {
        Assert.Equal("Star Contact", NewAgent().GetContactDisplayName("a*b@partner.test"));
        Assert.Equal("", NewAgent().GetContactDisplayName("a*@partner.test"));
    }
}
