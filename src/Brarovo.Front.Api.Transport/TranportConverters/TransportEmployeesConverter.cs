using System;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Security;
using iikoTransport.EmployeesService.Contracts.Front;

namespace Brarovo.Front.Api.Transport.TranportConverters
{
    /// <summary>
    /// Методы расширения для преобразования подразделения в контракт транспортного сервиса.
    /// </summary>
    public static class TransportEmployeesConverter
    {
        /// <summary>
        /// Конвертирует объект <see cref="ITerminalsGroup"/> в <see cref="TerminalGroup"/>
        /// </summary>
        public static TerminalGroup Convert(this ITerminalsGroup terminalsGroup)
        {
            if (terminalsGroup == null)
                throw new ArgumentNullException("terminalsGroup");

            // Same mapping, but to the employees service TerminalGroup. Within this namespace the
            // extension form is ambiguous with TransportDictionariesConverter.Convert.
            return new TerminalGroup(terminalsGroup.Id, terminalsGroup.Name);
        }

        /// <summary>
        /// Конвертирует объект <see cref="IUser"/> в <see cref="Employee"/>
        /// </summary>
        public static Employee Convert(this IUser user)
        {
            if (user == null)
                throw new ArgumentNullException("user");

            // Only Id and Name are carried into the contract.
            return new Employee(user.Id, user.Name);
        }
    }
}
