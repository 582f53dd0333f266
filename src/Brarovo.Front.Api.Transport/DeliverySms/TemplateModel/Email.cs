/*
 * Wraps one e-mail address string, which is set only by the constructor and is null after the
 * parameterless one.
 */
namespace Brarovo.Front.Api.Transport.DeliverySms.TemplateModel
{
    public sealed class Email
    {
        private readonly string value;

        public Email()
        {
        }

        public Email(string value) 
        {
            this.value = value;
        }

        public string Value
        {
            get { return value; }
        }
    }
}
