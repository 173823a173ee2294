/*
 * Holds the values for a redirect form: an action URL, a signature version, merchant parameters, a
 * signature, an order number and parameters.
 */
using System.ComponentModel.DataAnnotations;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.RedsysPayment.Models;

public record RedirectFormModel : BaseNopModel
{
    public string ActionUrl { get; set; }
    public string SignatureVersion { get; set; }
    public string MerchantParameters { get; set; }
    public string Signature { get; set; }
    public string OrderNumber { get; set; }
    public string Parameters { get; set; }
}
