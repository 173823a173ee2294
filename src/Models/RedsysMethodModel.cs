/*
 * Carries one selectable payment method's value, display name and image URL for a view.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.RedsysPayment.Models;

/// <summary>
/// Represents a plugin model
/// </summary>
public record RedsysMethodModel : BaseNopModel
{
    #region Properties

    public string Value { get; set; }

    public string Name { get; set; }

    public string ImageUrl { get; set; }

    #endregion
}
