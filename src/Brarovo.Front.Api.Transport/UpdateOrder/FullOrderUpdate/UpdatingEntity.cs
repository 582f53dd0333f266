using System.Runtime.Serialization;

namespace Brarovo.Front.Api.Transport.UpdateOrder.FullOrderUpdate {
    /// <summary>
    /// Updating order entity.
    /// </summary>
    [DataContract]
    public enum UpdatingEntity {
        /// <summary>
        /// Order items.
        /// </summary>
        [EnumMember]
        Items = 0,

        /// <summary>
        /// Order combos.
        /// </summary>
        [EnumMember]
        Combos = 1,

        /// <summary>
        /// Order payments.
        /// </summary>
        [EnumMember]
        Payments = 2,

        /// <summary>
        /// Order discounts.
        /// </summary>
        [EnumMember]
        Discounts = 3,

        /// <summary>
        /// Order iikocard discounts.
        /// </summary>
        [EnumMember]
        IikoCardDiscounts = 4,

        /// <summary>
        /// Order comment.
        /// </summary>
        [EnumMember]
        Comment = 5
    }
}
