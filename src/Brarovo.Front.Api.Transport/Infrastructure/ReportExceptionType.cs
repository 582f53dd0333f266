namespace Brarovo.Front.Api.Transport.Infrastructure
{
    /// <summary>
    /// Тип Exception'а, который мы собираемся отправит в отчете.
    /// </summary>
    public enum ReportExceptionType
    {
        /// <summary>
        /// Every member has an explicit number. Add new members with the next free number and never
        /// renumber, so each existing value keeps its meaning wherever it is stored or compared.
        /// </summary>
        Unknown = 0,
        Handshake = 1,
        RegisterFailed = 2,
        Rpc = 3,
        DeserializeFailed = 4,
        FailedProcessedRequest = 5,
        SendingResponseFailed = 6,
        SendingErrorResponseFailed = 7,
        FailedSyncAllMenu = 8,
        FailedSyncProductGroup = 9,
        FailedSyncProduct = 10,
        FailedSyncParentGroup = 11,
        FailedSyncProductCategory = 12,
        FailedSyncModifierSchema = 13,
        FailedSyncModifier = 14,
        FailedSyncMenuCategory = 15,
        FailedSyncAllOrders = 16,
        FailedSyncOrder = 17,
        Connection = 18,
        OnAsyncMessageReceivedError = 19,
        FailedSyncPriceCategories = 20,
        FailedSyncOrderTypes = 21,

        /// <summary>
        /// Exception was caught while starting with iiko transport plugin. 
        /// </summary>
        LaunchingException = 22,

        /// <summary>
        /// Unhandled exception caught while working with iiko transport. 
        /// </summary>
        UnhandledException = 23
    }
}
