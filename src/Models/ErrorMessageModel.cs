/*
 * Holds warning texts plus a return link's URL and label.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.RedsysPayment.Models;

public record ErrorMessageModel : BaseNopModel
{
    #region Ctor

    public ErrorMessageModel()
    {
        // Starts empty, so warnings can be added without a null check.
        Warnings = new List<string>();
    }

    #endregion

    #region Properties

    public IList<string> Warnings { get; set; }
    public string ReturnUrl { get; set; }
    public string ReturnText { get; set; }

    #endregion
}
