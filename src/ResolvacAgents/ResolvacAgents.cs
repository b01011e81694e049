/*
 * An Exchange SMTP receive agent that gives mail from known external contacts the display name
 * stored in Active Directory. The factory creates one agent per server. Each agent hooks the
 * end-of-data event. For each message, the handler checks the server address book. If the sender
 * is a contact, it searches the directory for a contact with that mail address and reads its
 * displayName. If one is found, it replaces the From display name, records the previous sender in
 * an X-OriginalFrom header and prefixes the subject.
 */
using System;
using System.Text;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Exchange.Data.Mime;
using System.DirectoryServices;

namespace ResolvacAgents
{
    public sealed class ResolvacFactory : SmtpReceiveAgentFactory
    {
        /// <summary>
        /// Exchange calls this to get an agent bound to the given server.
        /// </summary>
        public override SmtpReceiveAgent CreateAgent(SmtpServer server)
        {
            return new ResolvacAgent(server);
        }
    }

    public class ResolvacAgent : SmtpReceiveAgent
    {
        private SmtpServer server;

        public ResolvacAgent(SmtpServer server)
        {
            this.server = server;
            // Subscribing here is the only wiring, so every accepted message passes through
            // MyEndOfDataHandler once its data has been received.
            this.OnEndOfData +=
               new EndOfDataEventHandler(MyEndOfDataHandler);
        }

        public static DirectoryEntry GetDirectoryEntry()
        {
            // RootDSE is read only to learn the domain's naming context, so the search is rooted
            // at the domain without a hard-coded path.
            DirectoryEntry rootDSE = new DirectoryEntry("LDAP://RootDSE");
            string defaultNamingContext = (string)rootDSE.Properties["defaultNamingContext"][0];
            rootDSE.Dispose();

            DirectoryEntry entry = new DirectoryEntry("LDAP://" + defaultNamingContext);
            entry.AuthenticationType = AuthenticationTypes.Secure;
            // The caller owns the returned entry and must dispose it, as GetContactDisplayName
            // does.
            return entry;

        }

        /// <summary>
        /// Applies LDAP filter escaping so address characters cannot change the filter's structure.
        /// For example, "a*b" becomes "a\2ab". A null input comes back as null.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (value == null)
            {
                return value;
            }

            StringBuilder escaped = new StringBuilder();
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\\': escaped.Append("\\5c"); break;
                    case '*': escaped.Append("\\2a"); break;
                    case '(': escaped.Append("\\28"); break;
                    case ')': escaped.Append("\\29"); break;
                    case '\0': escaped.Append("\\00"); break;
                    default: escaped.Append(ch); break;
                }
            }
            return escaped.ToString();
        }

        /// <summary>
        /// Returns the first matching contact's displayName, or an empty string when nothing
        /// matches, the contact has no displayName or the search throws.
        /// </summary>
        public string GetContactDisplayName(string emailaddress)
        {
            DirectoryEntry entry = GetDirectoryEntry();

            DirectorySearcher mySearcher = new DirectorySearcher();

            mySearcher.SearchRoot = entry;

            // Matches only contact objects, not users or groups, whose mail attribute equals the
            // escaped address.
            mySearcher.Filter = "(&(objectClass=contact)(mail=" + EscapeLdapFilterValue(emailaddress) + "))";
            mySearcher.PropertiesToLoad.Add("displayName");

            SearchResult result = null;

            try
            {
                // Any search failure is swallowed, leaving result null so the method falls through
                // to the empty string.
                result = mySearcher.FindOne();
            }
            catch { }
            // Both directory objects are disposed before the result is read.
            mySearcher.Dispose();
            entry.Dispose();

            if (result != null && result.Properties.Contains("displayname"))
            {
                return result.Properties["displayname"][0].ToString();
            }
            return "";
            
                
        }

        

        private void MyEndOfDataHandler(ReceiveMessageEventSource source,
            EndOfDataEventArgs e)
        {
            // When a message arrives, retrieve the MailItem object.
            MailItem item = null;

            try
            {
                // If reading the mail item throws, item stays null and the message passes through
                // unchanged.
                item = e.MailItem;
            }
            catch
            {
            }

            if (item != null)
            {
                AddressBookEntry fromAdrBookEntry;
                // A lookup failure is treated like an unknown sender, so nothing is rewritten.
                try { fromAdrBookEntry = this.server.AddressBook.Find(item.FromAddress); }
                catch{
                    fromAdrBookEntry = null;
                }

                // If the sender of the email is from an external PERSON, we have to rewrite its displayname.
                if (fromAdrBookEntry != null && fromAdrBookEntry.RecipientType == RecipientType.Contact)
                {
                    string knownmail = "";

                    try
                    {
                        knownmail = item.FromAddress.ToString();
                    }
                    catch{
                    }   
                    
                    
                    // An empty string means the sender address could not be read.
                    if (knownmail != "")
                    {
                        string displayname = GetContactDisplayName(knownmail);

                        // An empty name means no matching contact or no displayName, so the
                        // message is left untouched.
                        if (displayname != "")
                        {
                            EmailMessage message = null;

                            try
                            {
                                message = item.Message;
                            }
                            catch{
                            }

                            if (message != null && message.From != null)
                            {

                                // get makes the original headers accessible
                                HeaderList headers = message.MimeDocument.RootPart.Headers;

                                string originaldisplayname = "";

                                try
                                {
                                    // If the sender has no display name or reading it throws, the
                                    // empty default is kept.
                                    originaldisplayname = message.From.DisplayName.ToString();
                                }catch{
                                }

                                // change it, and store original address as a header
                                message.From.DisplayName = displayname;

                                try
                                {
                                    // Existing X-OriginalFrom headers are removed first, so the
                                    // message ends up with at most the one added below.
                                    headers.RemoveAll("X-OriginalFrom");
                                }
                                catch { }

                                Header origfrom = Header.Create("X-OriginalFrom");

                                if (originaldisplayname != "")
                                {
                                    // Quotes the old name and escapes its inner quotes. For
                                    // example, Sales becomes "Sales" followed by a space. With no
                                    // old name, the header holds just the bracketed address.
                                    originaldisplayname = "\"" + originaldisplayname.Replace("\"", "\\\"") + "\" ";
                                }

                                origfrom.Value=originaldisplayname + "<" + knownmail + ">";

                                try
                                {
                                    headers.AppendChild(origfrom);
                                }
                                catch{
                                }

                                // The subject prefix is added to every message whose From name was
                                // rewritten.
                                message.Subject = "[Resolvac DEMO] " + message.Subject;

                                message = null;
                            }
                        }
                        
                                              
                    }
                }
            }
        }

        
    }
}
