/*
 * Error payload for a full order update that adds the entities found inconsistent; no additional
 * data is passed to ErrorInfo, so that field stays null.
 */
using System.Runtime.Serialization;
using Brarovo.Front.Api.Transport.UpdateOrder.FullOrderUpdate;

namespace Brarovo.Front.Api.Transport.Exceptions
{
    [DataContract]
    public sealed class FullOrderUpdateError : ErrorInfo
    {
        public FullOrderUpdateError(UpdatingEntity[] inconsistentEntities, ErrorCode code, string message,
            string description, string errorReason = null) : base(code, message, description, errorReason: errorReason)
        {
            InconsistentEntities = inconsistentEntities;
        }

        /// <summary>
        /// Optional in the data contract; OrderErrorInfoFactory fills it only from a
        /// FullOrderUpdateResult and leaves it null in every other case.
        /// </summary>
        [DataMember(IsRequired = false)]
        public UpdatingEntity[] InconsistentEntities { get; }
    }
}
