using System;
using System.Runtime.Serialization;
using Brarovo.Front.Api.Attributes.JetBrains;
using Brarovo.Front.Api.Data.Common;

namespace Brarovo.Front.Api.Exceptions
{
    /// <summary>
    /// Это исключение возникает, если необходимо выполнить действие для сущности определенного типа,
    /// но сущность была модифицирована перед выполнением действия.
    /// </summary>
    [Serializable]
    public sealed class EntityModifiedException : EntityUsingException
    {
        /// <summary>
        /// Создает новый экземпляр класса <see cref="EntityModifiedException"/>.
        /// </summary>
        /// <param name="modifiedEntity">Сущность, модифицированная перед выполнением действия.</param>
        /// <param name="actualVersion">Фактическая версия.</param>
        public EntityModifiedException([NotNull] IVersionedEntity modifiedEntity, int actualVersion)
            : base(modifiedEntity.Id, ErrorMessageFormat, modifiedEntity.GetType().FullName, modifiedEntity.Revision,
                actualVersion)
        {
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="EntityModifiedException"/>.
        /// </summary>
        /// <param name="entityId">Идентификатор сущности.</param>
        /// <param name="message">Сообщение об ошибке.</param>
        public EntityModifiedException(Guid entityId, string message) : base(entityId, message)
        {
        }

        #region Serialization

        /// <summary>
        /// Only EntityId and the message are restored. The expected and actual versions survive
        /// only inside the message text.
        /// </summary>
        private EntityModifiedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        #endregion

        /// <summary>
        /// The placeholders are {0} for the entity type's full name, {1} for the entity's Revision
        /// (the expected version) and {2} for actualVersion. For example, Revision 3 and actual 4
        /// ends with "Expected version: 3, actual version: 4." A null entity throws
        /// NullReferenceException while the base arguments are built.
        /// </summary>
        private const string ErrorMessageFormat =
            "Versioned entity {0} was modified before actions execution. Expected version: {1}, actual version: {2}.";
    }
}
