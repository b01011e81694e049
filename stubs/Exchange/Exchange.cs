// Stand-in for the Microsoft Exchange transport API, which can't be had here: only the members the
// agent calls, plus what a host needs to feed it a message. The MIME work hands on to MimeKit.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MimeKit;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport.Email;

namespace Microsoft.Exchange.Data.Mime
{
    public class Header
    {
        public string Name { get; private set; }

        public string Value { get; set; }

        public static Header Create(string name)
        {
            return new Header { Name = name };
        }
    }

    public class HeaderList
    {
        private MimeKit.HeaderList headers;

        internal HeaderList(MimeKit.HeaderList headers)
        {
            this.headers = headers;
        }

        public void RemoveAll(string name)
        {
            this.headers.RemoveAll(name);
        }

        public void AppendChild(Header header)
        {
            // Name and value are copied into the MimeKit list when this is called, so setting
            // Value on the header afterwards never reaches the message; in Exchange the appended
            // header becomes a node of the document.
            this.headers.Add(header.Name, header.Value);
        }
    }

    public class MimePart
    {
        public HeaderList Headers { get; internal set; }
    }

    public class MimeDocument
    {
        internal MimeDocument(MimeKit.HeaderList headers)
        {
            this.RootPart = new MimePart { Headers = new HeaderList(headers) };
        }

        public MimePart RootPart { get; private set; }
    }
}

namespace Microsoft.Exchange.Data.Transport.Email
{
    public class EmailRecipient
    {
        private MailboxAddress mailbox;

        internal EmailRecipient(MailboxAddress mailbox)
        {
            this.mailbox = mailbox;
        }

        public string DisplayName
        {
            get { return this.mailbox.Name; }
            set { this.mailbox.Name = value; }
        }

        public string SmtpAddress
        {
            get { return this.mailbox.Address; }
        }
    }

    public class EmailMessage
    {
        private MimeMessage message;

        private EmailMessage(MimeMessage message)
        {
            this.message = message;
            this.MimeDocument = new MimeDocument(message.Headers);
        }

        public static EmailMessage Load(Stream stream)
        {
            return new EmailMessage(MimeMessage.Load(stream));
        }

        public void WriteTo(Stream stream)
        {
            this.message.WriteTo(stream);
        }

        public EmailRecipient From
        {
            get
            {
                MailboxAddress first = this.message.From.Mailboxes.FirstOrDefault();
                return first == null ? null : new EmailRecipient(first);
            }
        }

        public string Subject
        {
            get { return this.message.Subject; }
            set { this.message.Subject = value; }
        }

        public MimeDocument MimeDocument { get; private set; }
    }
}

namespace Microsoft.Exchange.Data.Transport
{
    public class RoutingAddress
    {
        private string address;

        public RoutingAddress(string address)
        {
            this.address = address;
        }

        public override string ToString()
        {
            return this.address;
        }
    }

    public enum RecipientType
    {
        User,
        Contact
    }

    public class AddressBookEntry
    {
        public RecipientType RecipientType { get; internal set; }
    }

    public class AddressBook
    {
        private Dictionary<string, AddressBookEntry> entries = new Dictionary<string, AddressBookEntry>();

        public void Add(RoutingAddress address, RecipientType type)
        {
            this.entries[address.ToString()] = new AddressBookEntry { RecipientType = type };
        }

        public AddressBookEntry Find(RoutingAddress address)
        {
            AddressBookEntry entry;
            this.entries.TryGetValue(address.ToString(), out entry);
            return entry;
        }
    }

    public class SmtpServer
    {
        public AddressBook AddressBook { get; } = new AddressBook();
    }

    public class MailItem
    {
        public MailItem(RoutingAddress fromAddress, EmailMessage message)
        {
            this.FromAddress = fromAddress;
            this.Message = message;
        }

        public RoutingAddress FromAddress { get; private set; }

        public EmailMessage Message { get; private set; }
    }
}

namespace Microsoft.Exchange.Data.Transport.Smtp
{
    public delegate void EndOfDataEventHandler(ReceiveMessageEventSource source, EndOfDataEventArgs e);

    /// <summary>
    /// Empty here, whereas the Exchange event source offers members such as RejectMessage, so an
    /// agent that calls them does not compile against this stub.
    /// </summary>
    public class ReceiveMessageEventSource
    {
    }

    public class EndOfDataEventArgs
    {
        public EndOfDataEventArgs(MailItem mailItem)
        {
            this.MailItem = mailItem;
        }

        public MailItem MailItem { get; private set; }
    }

    public abstract class SmtpReceiveAgent
    {
        protected event EndOfDataEventHandler OnEndOfData;

        public void RaiseEndOfData(MailItem mailItem)
        {
            this.OnEndOfData?.Invoke(new ReceiveMessageEventSource(), new EndOfDataEventArgs(mailItem));
        }
    }

    public abstract class SmtpReceiveAgentFactory
    {
        public abstract SmtpReceiveAgent CreateAgent(SmtpServer server);
    }
}
