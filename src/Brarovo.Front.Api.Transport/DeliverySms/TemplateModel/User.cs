/*
 * Identifies a person by id, name and cell phone; Delivery uses it for both the courier and the
 * operator. The values are set only by the full constructor and none is checked, so the name and
 * phone may be null.
 */
using System;

namespace Brarovo.Front.Api.Transport.DeliverySms.TemplateModel
{
    public sealed class User
    {
        private readonly Guid id;
        private readonly string name;
        private readonly string cellPhone;

        public User()
        {
        }

        public User(Guid id,
                    string name,
                    string cellPhone)
        {
            this.id = id;
            this.name = name;
            this.cellPhone = cellPhone;
        }

        public Guid Id
        {
            get { return id; }
        }

        public string Name
        {
            get { return name; }
        }

        public string CellPhone
        {
            get { return cellPhone; }
        }
    }
}
