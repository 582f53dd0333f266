namespace Brarovo.Front.Api.Transport.TranportConverters
{
    /// <summary>
    /// Класс для хранения DefaultAmount, HideIfDefaultAmount, FreeOfChargeAmount для модификатора
    /// </summary>
    public class ModifierDefaultInfo
    {
        /// <summary>
        /// Инициализирует экземпляр
        /// </summary>
        public ModifierDefaultInfo(int? defaultAmount, bool? hideIfDefaultAmount, int? freeOfChargeAmount)
        {
            // The properties are get-only and assigned only here, so an instance never changes
            // after construction.
            DefaultAmount = defaultAmount;
            // Values are stored unchanged. A null stays null and means no value was given, so
            // readers must not treat it as zero or false.
            HideIfDefaultAmount = hideIfDefaultAmount;
            FreeOfChargeAmount = freeOfChargeAmount;
        }

        /// <summary>
        /// Количество модификатора по умолчанию, null если нет
        /// </summary>
        public int? DefaultAmount {get;}

        /// <summary>
        /// Скрывать модификатор, если его количество равно <see cref="DefaultAmount"/>
        /// </summary>
        public bool? HideIfDefaultAmount {get;}

        /// <summary>
        /// Порог количества, после которого модификаторы начинают оплачиваться, если выбрано больше, чем <see cref="FreeOfChargeAmount"/>
        /// </summary>
        public int? FreeOfChargeAmount {get;}
    }
}
