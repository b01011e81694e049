using System.IO;
using System.Text;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;
using ResolvacAgents;
using Xunit;

// Needs the directory stand-in started with its sample: stubs/directory/start
public class ResolvacAgentTests
{
    /// <summary>
    /// The display name holds escaped quotes, and the existing X-OriginalFrom ("forged") is one the
    /// rewrite must replace, not keep.
    /// </summary>
    private const string Message = "From: \"Old \\\"Nick\\\" Name\" <alice@partner.test>\nSubject: Figures\nX-OriginalFrom: forged <x@y.test>\n\nHello\n";

    /// <summary>
    /// Does the host's part as the example does: registers the sender when a type is given and
    /// runs the message through an agent from ResolvacFactory.
    /// </summary>
    private static string Pass(string eml, string sender, RecipientType? type)
    {
        EmailMessage message = EmailMessage.Load(new MemoryStream(Encoding.ASCII.GetBytes(eml)));
        SmtpServer server = new SmtpServer();
        RoutingAddress from = new RoutingAddress(sender);
        // With no type the sender stays out of the address book, so the stub's Find returns null.
        if (type != null)
        {
            server.AddressBook.Add(from, type.Value);
        }

        // Handlers run synchronously inside RaiseEndOfData, so the message is final when it is
        // written out.
        new ResolvacFactory().CreateAgent(server).RaiseEndOfData(new MailItem(from, message));
        MemoryStream output = new MemoryStream();
        message.WriteTo(output);
        return Encoding.ASCII.GetString(output.ToArray());
    }

    private static ResolvacAgent NewAgent()
    {
        // The cast is needed because GetContactDisplayName is on the concrete agent, not on
        // SmtpReceiveAgent.
        return (ResolvacAgent)new ResolvacFactory().CreateAgent(new SmtpServer());
    }

    [Fact]
    public void LooksUpContactDisplayName()
    {
        Assert.Equal("Alice Partner", NewAgent().GetContactDisplayName("alice@partner.test"));
        // An unknown address and an entry without a name both give the empty string.
        Assert.Equal("", NewAgent().GetContactDisplayName("nobody@partner.test"));
        Assert.Equal("", NewAgent().GetContactDisplayName("nameless@partner.test"));
    }

    [Fact]
    public void FilterSpecialsMatchLiterally()
    {
        Assert.Equal("Star Contact", NewAgent().GetContactDisplayName("a*b@partner.test"));
        // "a*" must not match "a*b", so the star counts as a literal character, not a wildcard.
        Assert.Equal("", NewAgent().GetContactDisplayName("a*@partner.test"));
    }

    [Fact]
    public void RewritesContactSender()
    {
        string output = Pass(Message, "alice@partner.test", RecipientType.Contact);
        Assert.Contains("From: Alice Partner <alice@partner.test>\n", output);
        Assert.Contains("X-OriginalFrom: \"Old \\\"Nick\\\" Name\" <alice@partner.test>\n", output);
        Assert.DoesNotContain("forged", output);
        Assert.Contains("Subject: [Resolvac DEMO] Figures\n", output);
    }

    [Theory]
    [InlineData("alice@partner.test", RecipientType.User)]
    [InlineData("alice@partner.test", null)]
    [InlineData("carol@partner.test", RecipientType.Contact)]
    public void LeavesMessageUnchangedUnlessDirectoryContact(string sender, RecipientType? type)
    {
        // Message names alice only in From, so this swaps the sender there; carol is registered as
        // a Contact but has no directory name.
        string eml = Message.Replace("alice@partner.test", sender);
        Assert.Equal(eml, Pass(eml, sender, type));
    }

    [Fact]
    public void LeavesMessageWithoutFromUnchanged()
    {
        // Even a registered Contact sender leaves a message without a From header unchanged.
        Assert.Equal("Subject: Hi\n\nx\n", Pass("Subject: Hi\n\nx\n", "alice@partner.test", RecipientType.Contact));
    }

    [Fact]
    public void KeepsOnlyAddressWithoutDisplayName()
    {
        // A From without a display name is kept in X-OriginalFrom as the bare angle-bracket
        // address.
        Assert.Contains("X-OriginalFrom: <alice@partner.test>\n", Pass("From: alice@partner.test\nSubject: Hi\n\nx\n", "alice@partner.test", RecipientType.Contact));
    }
}
