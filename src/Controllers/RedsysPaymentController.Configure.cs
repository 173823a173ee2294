/*
 * The admin settings page of the Redsys plug-in. The GET action reads RedsysPaymentSettings for
 * the active store scope, along with one flag per setting that tells whether the store has its own
 * value, and renders them. The POST action copies the form onto the settings and saves each one
 * with its flag for that scope. It then shows a success notice, optionally runs a connection test
 * against the saved values, and redirects back to the GET action. ToSelectList builds the three
 * enum drop-downs for the GET action.
 */
using System.Linq.Expressions;
using MelveVo.Plugin.Payments.RedsysPayment.Domain;
using MelveVo.Plugin.Payments.RedsysPayment.Helpers;
using MelveVo.Plugin.Payments.RedsysPayment.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Payments.RedsysPayment.Controllers
{
    public partial class RedsysPaymentController
    {
        #region Configuration

        /// <summary>
        /// Only the GET action renders this view. The POST action always redirects, so it never
        /// needs the view.
        /// </summary>
        private const string ConfigureViewPath = "~/Plugins/Payments.RedsysPayment/Views/Configure.cshtml";

        /// <summary>
        /// Shows the settings of the active store scope.
        /// </summary>
        [Area("Admin")]
        [HttpGet]
        public async Task<IActionResult> Configure([FromServices] ISettingService settingService, [FromServices] TestDataPlugin testDataPlugin)
        {
            // Scope 0 means "all stores". Any other value is the id of the store chosen in the
            // admin store switcher.
            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            // For a store scope, nopCommerce returns the store's own value for each setting where
            // one exists, and the all-stores value otherwise.
            var settings = await settingService.LoadSettingAsync<RedsysPaymentSettings>(storeScope);

            // The flag can only be true when a single store is selected and a stored value exists
            // for that store. At scope 0 every flag is false.
            async Task<bool> OverriddenAsync<T>(Expression<Func<RedsysPaymentSettings, T>> keySelector) =>
                storeScope > 0 && await settingService.SettingExistsAsync(settings, keySelector, storeScope);

            // Most fields are a setting paired with its override flag. NotificationUrl, StoreUrl,
            // BizumImageUrl and LicenseStatus are computed on each request and are never saved
            // back.
            var model = new ConfigurationModel
            {
                ActiveStoreScopeConfiguration = storeScope,
                UseSandbox = settings.UseSandbox,
                UseSandbox_OverrideForStore = await OverriddenAsync(x => x.UseSandbox),
                MerchantCode = settings.MerchantCode,
                MerchantCode_OverrideForStore = await OverriddenAsync(x => x.MerchantCode),
                Terminal = settings.Terminal,
                Terminal_OverrideForStore = await OverriddenAsync(x => x.Terminal),
                SecretKey = settings.SecretKey,
                SecretKey_OverrideForStore = await OverriddenAsync(x => x.SecretKey),
                SignatureVersionId = (int)settings.SignatureVersion,
                SignatureVersionId_OverrideForStore = await OverriddenAsync(x => x.SignatureVersion),
                SignatureVersionValues = ToSelectList(settings.SignatureVersion),
                EnableCard = settings.EnableCard,
                EnableCard_OverrideForStore = await OverriddenAsync(x => x.EnableCard),
                EnableBizum = settings.EnableBizum,
                EnableBizum_OverrideForStore = await OverriddenAsync(x => x.EnableBizum),
                BizumImageUrl = Url.Content(RedsysDefaults.BizumImagePath),
                ShowAllTerminalMethods = settings.ShowAllTerminalMethods,
                ShowAllTerminalMethods_OverrideForStore = await OverriddenAsync(x => x.ShowAllTerminalMethods),
                BizumMaxAmount = settings.BizumMaxAmount,
                BizumMaxAmount_OverrideForStore = await OverriddenAsync(x => x.BizumMaxAmount),
                CreateOrderModeId = (int)settings.CreateOrderMode,
                CreateOrderModeId_OverrideForStore = await OverriddenAsync(x => x.CreateOrderMode),
                CreateOrderModeValues = ToSelectList(settings.CreateOrderMode),
                RefundWhenOrderFails = settings.RefundWhenOrderFails,
                RefundWhenOrderFails_OverrideForStore = await OverriddenAsync(x => x.RefundWhenOrderFails),
                TransactModeId = (int)settings.TransactMode,
                TransactModeId_OverrideForStore = await OverriddenAsync(x => x.TransactMode),
                TransactModeValues = ToSelectList(settings.TransactMode),
                SupportMultiCurrency = settings.SupportMultiCurrency,
                SupportMultiCurrency_OverrideForStore = await OverriddenAsync(x => x.SupportMultiCurrency),
                Description = settings.Description,
                Description_OverrideForStore = await OverriddenAsync(x => x.Description),
                RedirectionTip = settings.RedirectionTip,
                RedirectionTip_OverrideForStore = await OverriddenAsync(x => x.RedirectionTip),
                AdditionalFee = settings.AdditionalFee,
                AdditionalFee_OverrideForStore = await OverriddenAsync(x => x.AdditionalFee),
                AdditionalFeePercentage = settings.AdditionalFeePercentage,
                AdditionalFeePercentage_OverrideForStore = await OverriddenAsync(x => x.AdditionalFeePercentage),
                NotificationUrl = _redsysPaymentManager.GetNotificationUrl(),
                showDebugInfo = settings.showDebugInfo,
                StoreUrl = _webHelper.GetStoreLocation(),
                SerialNumber = settings.SerialNumber,
                LicenseStatus = await testDataPlugin.GetLicenseStatusAsync()
            };

            // The view is addressed by its full plug-in path, not by the action name.
            return View(ConfigureViewPath, model);
        }

        /// <summary>
        /// Saves the settings of the active store scope; with "testconnection" in the form, then tests them against Redsys.
        /// </summary>
        [Area("Admin")]
        [HttpPost]
        public async Task<IActionResult> Configure(ConfigurationModel model, [FromServices] ISettingService settingService)
        {
            // The POST action loads the same scope as the GET action, so the settings it
            // overwrites are the ones the form was filled from.
            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var settings = await settingService.LoadSettingAsync<RedsysPaymentSettings>(storeScope);

            settings.UseSandbox = model.UseSandbox;
            // The ?. keeps a null field null. Only the three credentials and SerialNumber are
            // trimmed, so stray spaces pasted around them are not stored.
            settings.MerchantCode = model.MerchantCode?.Trim();
            settings.Terminal = model.Terminal?.Trim();
            settings.SecretKey = model.SecretKey?.Trim();
            // The id posted from the drop-down is cast straight back to the enum. These ids come
            // from ToSelectList, which uses each enum value's integer.
            settings.SignatureVersion = (RedsysSignatureVersion)model.SignatureVersionId;
            settings.EnableCard = model.EnableCard;
            settings.EnableBizum = model.EnableBizum;
            settings.ShowAllTerminalMethods = model.ShowAllTerminalMethods;
            settings.BizumMaxAmount = model.BizumMaxAmount;
            settings.CreateOrderMode = (CreateOrderMode)model.CreateOrderModeId;
            settings.RefundWhenOrderFails = model.RefundWhenOrderFails;
            settings.TransactMode = (TransactMode)model.TransactModeId;
            settings.SupportMultiCurrency = model.SupportMultiCurrency;
            // Description and RedirectionTip are stored exactly as typed, without trimming.
            settings.Description = model.Description;
            settings.RedirectionTip = model.RedirectionTip;
            settings.AdditionalFee = model.AdditionalFee;
            settings.AdditionalFeePercentage = model.AdditionalFeePercentage;
            // showDebugInfo and SerialNumber are set here like the other fields, but they are
            // saved differently below.
            settings.showDebugInfo = model.showDebugInfo;
            settings.SerialNumber = model.SerialNumber?.Trim();

            // With overrideForStore true, or at scope 0, nopCommerce writes the value for
            // storeScope. Otherwise it deletes the store's own value, and the store then falls
            // back to the all-stores value.
            async Task SaveAsync<T>(Expression<Func<RedsysPaymentSettings, T>> keySelector, bool overrideForStore) =>
                await settingService.SaveSettingOverridablePerStoreAsync(settings, keySelector, overrideForStore, storeScope);

            await SaveAsync(x => x.UseSandbox, model.UseSandbox_OverrideForStore);
            await SaveAsync(x => x.MerchantCode, model.MerchantCode_OverrideForStore);
            await SaveAsync(x => x.Terminal, model.Terminal_OverrideForStore);
            await SaveAsync(x => x.SecretKey, model.SecretKey_OverrideForStore);
            await SaveAsync(x => x.SignatureVersion, model.SignatureVersionId_OverrideForStore);
            await SaveAsync(x => x.EnableCard, model.EnableCard_OverrideForStore);
            await SaveAsync(x => x.EnableBizum, model.EnableBizum_OverrideForStore);
            await SaveAsync(x => x.ShowAllTerminalMethods, model.ShowAllTerminalMethods_OverrideForStore);
            await SaveAsync(x => x.BizumMaxAmount, model.BizumMaxAmount_OverrideForStore);
            await SaveAsync(x => x.CreateOrderMode, model.CreateOrderModeId_OverrideForStore);
            await SaveAsync(x => x.RefundWhenOrderFails, model.RefundWhenOrderFails_OverrideForStore);
            await SaveAsync(x => x.TransactMode, model.TransactModeId_OverrideForStore);
            await SaveAsync(x => x.SupportMultiCurrency, model.SupportMultiCurrency_OverrideForStore);
            await SaveAsync(x => x.Description, model.Description_OverrideForStore);
            await SaveAsync(x => x.RedirectionTip, model.RedirectionTip_OverrideForStore);
            await SaveAsync(x => x.AdditionalFee, model.AdditionalFee_OverrideForStore);
            await SaveAsync(x => x.AdditionalFeePercentage, model.AdditionalFeePercentage_OverrideForStore);
            // Store 0 with override true writes the all-stores value whatever store is selected.
            // So the debug flag and the serial number are shared by every store.
            await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.showDebugInfo, true, 0);
            await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SerialNumber, true, 0);

            // The success notice comes before the test, because the save is already done even if
            // the test fails.
            _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Payments.RedsysPayment.Saved"));

            // The test only runs when the form was posted by the control named "testconnection".
            // Only the presence of the key is checked, never its value.
            if (Request.Form.ContainsKey("testconnection"))
            {
                // The settings are reloaded, not taken from the object above. Where an override
                // was unticked, the store's value was deleted, so the effective value is now the
                // all-stores one and not what was typed. The test must use that effective value.
                foreach (var (type, message) in await _redsysPaymentManager.TestConnectionAsync(await settingService.LoadSettingAsync<RedsysPaymentSettings>(storeScope)))
                {
                    // Each pair gives a kind and a text. Any kind other than Success is shown as
                    // an error.
                    if (type == NotifyType.Success)
                        _notificationService.SuccessNotification(message);
                    else
                        _notificationService.ErrorNotification(message);
                }
            }

            // Redirecting makes the browser load the GET action, which shows the queued
            // notifications. A page reload then cannot post the form again.
            return RedirectToAction("Configure");
        }

        /// <summary>
        /// Builds one item per enum value, with Id as its integer and Name as the enum identifier
        /// (not localized), and selects the given value. For an enum with A = 0 and B = 1,
        /// selecting B gives (0,"A") and (1,"B"), with 1 selected.
        /// </summary>
        private static SelectList ToSelectList<TEnum>(TEnum selected) where TEnum : struct, Enum =>
            new(Enum.GetValues<TEnum>().Select(value => new { Id = Convert.ToInt32(value), Name = value.ToString() }), "Id", "Name", Convert.ToInt32(selected));

        #endregion
    }
}
