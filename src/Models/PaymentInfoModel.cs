/*
 * Gathers what a payment view needs: an order creation mode, a start URL, terms-of-service
 * options, a redirection tip and selectable method models.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using MelveVo.Plugin.Payments.RedsysPayment.Domain;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.RedsysPayment.Models;

public record PaymentInfoModel : BaseNopModel
{
    #region Ctor

    public PaymentInfoModel()
    {
        // Both lists start empty rather than null, so callers can add to them directly.
        Warnings = new List<string>();
        Methods = new List<RedsysMethodModel>();
    }

    #endregion

    #region Properties

    public CreateOrderMode CreateOrderMode { get; set; }
    public string StartPaymentUrl { get; set; }
    public bool ExternalCheckoutPlugin { get; set; }

    /// <summary>
    /// Terms-of-service values are plain data here, and nothing in this record enforces them.
    /// </summary>
    public bool TermsOfServiceRequired { get; set; }
    public bool TermsOfServicePopup { get; set; }
    public string TermsOfServiceUrl { get; set; }
    public string TermsOfServicePopupUrl { get; set; }

    public string RedirectionTip { get; set; }

    public string MethodFieldName { get; set; }
    public IList<RedsysMethodModel> Methods { get; set; }

    public IList<string> Warnings { get; set; }

    #endregion
}
