/*
 * Wraps one phone number string, which is set only by the constructor and is null after the
 * parameterless one.
 */
namespace Brarovo.Front.Api.Transport.DeliverySms.TemplateModel
{
    public sealed class Phone
    {
        private readonly string value;

        public Phone()
        {
        }

        public Phone(string value) 
        {
            this.value = value;
        }

        public string Value
        {
            get { return value; }
        }
    }
}
