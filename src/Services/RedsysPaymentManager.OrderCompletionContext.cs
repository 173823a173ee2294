/*
 * Declares the bundle of manager, customer, store, warnings, pending attempt and Redsys result
 * that placing the order for a paid attempt needs.
 */
using MelveVo.Plugin.Payments.RedsysPayment.Domain;
using MelveVo.Plugin.Payments.RedsysPayment.Domain.Api;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Payments.RedsysPayment.Services;

public partial class RedsysPaymentManager
{
    /// <summary>
    /// What placing the order of a paid attempt needs.
    /// </summary>
    private sealed partial class OrderCompletionContext
    {
        public RedsysPaymentManager manager;
        public Customer customer;
        public Store store;
        /// <summary>
        /// This is a reference to a list, so additions go to the list the caller passed in.
        /// </summary>
        public IList<string> warnings;
        public RedsysPendingAttempt attempt;
        public RedsysResult result;
    }
}
