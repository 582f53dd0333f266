using System;
using System.Runtime.Serialization;
using Brarovo.Front.Api.Attributes.JetBrains;
using Brarovo.Front.Api.Data.Security;

namespace Brarovo.Front.Api.Exceptions
{
    /// <summary>
    /// Исключение, вызываемое при попытке блокирующего доступа к сущности, уже заблокированной другим пользователем.
    /// </summary>
    [Serializable]
    public sealed class EntityAlreadyInUseException : FrontApiException
    {
        /// <summary>
        /// Создает новый экземпляр класса <see cref="EntityAlreadyInUseException"/>.
        /// </summary>
        public EntityAlreadyInUseException()
        {
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="EntityAlreadyInUseException"/>.
        /// </summary>
        /// <param name="message">Сообщение об ошибке.</param>
        public EntityAlreadyInUseException(string message) : base(message)
        {
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="EntityAlreadyInUseException"/>.
        /// </summary>
        /// <param name="message">Сообщение об ошибке.</param>
        /// <param name="terminal">Название терминала, который блокирует используемый объект.</param>
        /// <param name="user">Пользователь, заблокировавший используемый объект.</param>
        public EntityAlreadyInUseException(string message, string terminal, IUser user)
            : base(message)
        {
            // The terminal name and user live in the base Data dictionary rather than in fields.
            // They travel with the base serialization, so no GetObjectData override is needed.
            // Either value may be null.
            Data.Add(LockedTerminalNameKey, terminal);
            Data.Add(LockedUserKey, user);
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="EntityAlreadyInUseException"/>.
        /// </summary>
        /// <param name="message">Сообщение об ошибке.</param>
        /// <param name="innerException">Исключение, вызвавшее текущее исключение.</param>
        public EntityAlreadyInUseException(string message, Exception innerException) : base(message, innerException)
        {
        }

        #region "Serialization"

        /// <summary>
        /// Data, including the lock details, is restored by the base Exception chain.
        /// </summary>
        private EntityAlreadyInUseException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        #endregion

        /// <summary>
        /// Название терминала, на котором идет блокировка.
        /// </summary>
        [PublicAPI]
        public string LockedTerminalName
        {
            get
            {
                // Instances built by the other constructors have no entries, so both getters
                // return null instead of failing on a missing key.
                if (!Data.Contains(LockedTerminalNameKey))
                {
                    return null;
                }
                return (string)Data[LockedTerminalNameKey];
            }
        }

        /// <summary>
        /// Пользователь-обладатель блокировки.
        /// </summary>
        [PublicAPI]
        public IUser LockedUser
        {
            get
            {
                if (!Data.Contains(LockedUserKey))
                {
                    return null;
                }
                return (IUser) Data[LockedUserKey];
            }
        }

        /// <summary>
        /// These key strings are stored inside the serialized Data. Renaming them hides the lock
        /// details of instances written with the old keys.
        /// </summary>
        private const string LockedTerminalNameKey = "lockedTerminalName";
        private const string LockedUserKey = "lockedUser";
    }
}
