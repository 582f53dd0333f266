/*
 * Names a payment type by id and name and marks whether it is cash. PaymentItem requires one per
 * payment, and the fields here are set only by the full constructor, with no checks.
 */
using System;

namespace Brarovo.Front.Api.Transport.DeliverySms.TemplateModel
{
    public sealed class PaymentType
    {
        private readonly Guid id;
        private readonly string name;
        private readonly bool isCash;

        public PaymentType()
        {
        }

        public PaymentType(Guid id,
                           string name,
                           bool isCash)
        {
            this.id = id;
            this.name = name;
            this.isCash = isCash;
        }

        public Guid Id
        {
            get { return id; }
        }

        public string Name
        {
            get { return name; }
        }

        public bool IsCash
        {
            get { return isCash; }
        }
    }
}
