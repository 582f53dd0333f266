using System;
using Brarovo.Front.Api.Data.Organization;
using iikoTransport.TransportService.Contracts.Front;

namespace Brarovo.Front.Api.Transport.TranportConverters
{
    /// <summary>
    /// Методы расширения для преобразования подразделения в контракт транспортного сервиса.
    /// </summary>
    public static class TransportDictionariesConverter
    {
        /// <summary>
        /// Конвертирует объект <see cref="ITerminalsGroup"/> в <see cref="TerminalGroup"/>
        /// </summary>
        public static TerminalGroup Convert(this ITerminalsGroup terminalsGroup)
        {
            if (terminalsGroup == null)
                throw new ArgumentNullException("terminalsGroup");

            // Only Id and Name are copied, into the transport service contract type.
            // TransportEmployeesConverter in the same namespace has an identical extension
            // signature, so callers there must name the class.
            return new TerminalGroup(terminalsGroup.Id, terminalsGroup.Name);
        }
    }
}
