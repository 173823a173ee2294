/*
 * Client contract for sending an operation and querying a transaction, each returning a
 * RedsysResult asynchronously.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.RedsysPayment.Domain.Api;

namespace MelveVo.Plugin.Payments.RedsysPayment.Services
{
    public interface IRedsysApiClient
    {
        Task<RedsysResult> SendOperationAsync(RedsysPaymentSettings settings, IDictionary<string, string> parameters);

        /// <summary>
        /// The transaction type is passed as a string, matching the RedsysTransactionType
        /// constants.
        /// </summary>
        Task<RedsysResult> QueryTransactionAsync(RedsysPaymentSettings settings, string orderNumber, string transactionType);
    }
}
