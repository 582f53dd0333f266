/*
 * Holds customer data in readonly fields that are set once by the full constructor and read
 * through getter-only properties. The parameterless constructor leaves every field at its default:
 * null strings and lists, and false for the blacklist flag.
 */
using System.Collections.Generic;

namespace Brarovo.Front.Api.Transport.DeliverySms.TemplateModel
{
    public sealed class Customer
    {
        private readonly string name;
        private readonly string surname;
        private readonly string nick;
        private readonly string comment;
        private readonly string cardNumber;
        private readonly bool inBlacklist;
        private readonly string blacklistReason;
        /// <summary>
        /// The three lists are stored exactly as passed, without copying or null checks. A later
        /// change to the caller's list is visible here, and a null argument gives a null property.
        /// </summary>
        private readonly List<Address> addresses;
        private readonly List<Phone> phones;
        private readonly List<Email> emails;

        public Customer()
        {
        }

        public Customer(string name,
                        string surname,
                        string nick,
                        string comment,
                        string cardNumber,
                        bool inBlacklist,
                        string blacklistReason,
                        List<Address> addresses,
                        List<Phone> phones,
                        List<Email> emails)
        {
            this.name = name;
            this.surname = surname;
            this.nick = nick;
            this.comment = comment;
            this.cardNumber = cardNumber;
            this.inBlacklist = inBlacklist;
            this.blacklistReason = blacklistReason;
            this.addresses = addresses;
            this.phones = phones;
            this.emails = emails;
        }

        public string Name
        {
            get { return name; }
        }

        public string Surname
        {
            get { return surname; }
        }

        public string Nick
        {
            get { return nick; }
        }

        public string Comment
        {
            get { return comment; }
        }

        public string CardNumber
        {
            get { return cardNumber; }
        }

        /// <summary>
        /// This flag is set independently of BlacklistReason, and the constructor does not require
        /// a reason when it is true.
        /// </summary>
        public bool InBlacklist
        {
            get { return inBlacklist; }
        }

        public string BlacklistReason
        {
            get { return blacklistReason; }
        }

        /// <summary>
        /// Returns the stored list itself, so a reader can add or remove entries; the readonly
        /// field fixes only the reference.
        /// </summary>
        public List<Address> Addresses
        {
            get { return addresses; }
        }

        public List<Phone> Phones
        {
            get { return phones; }
        }

        public List<Email> Emails
        {
            get { return emails; }
        }
    }
}
