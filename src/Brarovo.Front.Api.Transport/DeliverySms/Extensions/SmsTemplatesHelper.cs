/*
 * Formats and rounds money and formats dates. On every call, the money helpers read the host
 * restaurant's currency settings and pass them to MoneyUtils. The date helper uses the current
 * thread's culture.
 */
using System;
using System.Threading;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Framework.Common;

namespace Brarovo.Front.Api.Transport.DeliverySms.Extensions
{
    public static class SmsTemplatesHelper
    {
        public static string MoneyToString(decimal value)
        {
            ICurrencySettings currency = PluginContext.Operations.GetHostRestaurant().Currency;
            // In .NET currency positive patterns, 0 "$n" and 2 "$ n" put the symbol first, while 1
            // "n$" and 3 "n $" put it last. An odd pattern number therefore means the symbol goes
            // after the value; for example, pattern 3 gives 3 % 2 = 1, which is true.
            bool currencySymbolAfterValue = currency.FormatInfo.CurrencyPositivePattern % 2 != 0;
            return MoneyUtils.MoneyToStringWithCulture(value,
                                                       currency.FormatInfo.CurrencyDecimalDigits,
                                                       currency.MinimumDenomination,
                                                       currency.FormatInfo.CurrencySymbol,
                                                       currencySymbolAfterValue);
        }

        public static decimal RoundMoney(decimal value)
        {
            ICurrencySettings currency = PluginContext.Operations.GetHostRestaurant().Currency;
            return MoneyUtils.MoneyRound(value, currency.FormatInfo.CurrencyDecimalDigits, currency.MinimumDenomination, false);
        }

        public static string GeneralShortDateFormat(DateTime dateTime)
        {
            return dateTime.ToString("g", Thread.CurrentThread.CurrentCulture);
        }
    }
}
