/*
 * Loads the .eml file named by the first argument and registers each further argument as a Contact
 * in a new server's address book. It then passes the message to the agent's end-of-data handler
 * and writes the message, as the agent left it, to standard output; with no arguments it prints
 * usage and returns 2.
 */
using System;
using System.IO;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;
using ResolvacAgents;

/// <summary>
/// Does the host's part: runs one message through the agent and writes the result out.
/// </summary>
public static class ResolvacHost
{
    public static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: mono ResolvacHost.exe <message.eml> [contact-address ...]");
            return 2;
        }

        EmailMessage message;
        using (Stream input = File.OpenRead(args[0]))
        {
            message = EmailMessage.Load(input);
        }

        SmtpServer server = new SmtpServer();
        for (int i = 1; i < args.Length; i++)
        {
            server.AddressBook.Add(new RoutingAddress(args[i]), RecipientType.Contact);
        }

        // The envelope sender is the From header's address, so only that address is looked up in
        // the address book.
        new ResolvacFactory().CreateAgent(server).RaiseEndOfData(new MailItem(new RoutingAddress(message.From.SmtpAddress), message));
        using (Stream output = Console.OpenStandardOutput())
        {
            message.WriteTo(output);
        }
        return 0;
    }
}
