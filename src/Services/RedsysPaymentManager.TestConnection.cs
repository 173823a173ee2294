/*
 * Checks a Redsys configuration end to end and records order notes. TestConnectionAsync runs a
 * local signature self-check, then a configuration check, then one test operation and one status
 * query against the configured host, collecting typed messages for the admin. It stops early only
 * when one of the first two checks fails. SaveOrderNoteAsync inserts a note on the order and, for
 * errors, also writes it to the log.
 */
using System.Collections.Concurrent;
using MelveVo.Plugin.Payments.RedsysPayment.Components;
using MelveVo.Plugin.Payments.RedsysPayment.Domain;
using MelveVo.Plugin.Payments.RedsysPayment.Domain.Api;
using MelveVo.Plugin.Payments.RedsysPayment.Helpers;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.RedsysPayment.Services;

public partial class RedsysPaymentManager : IRedsysPaymentManager
{
    #region Fields

    /// <summary>
    /// Static, so it is shared by every manager instance for the life of the process; codes compare
    /// case-insensitively.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> warnedCurrencyCodes = new(StringComparer.OrdinalIgnoreCase);

    #endregion

    #region Testing the connection

    /// <inheritdoc />
    public virtual async Task<IList<(string Type, string Message)>> TestConnectionAsync(RedsysPaymentSettings settings)
    {
        var messages = new List<(string Type, string Message)>();

        // A failed signature self-check ends the test before any network call, and failed goes
        // into the message.
        if (!RedsysSignature.SelfCheck(out var failed))
        {
            messages.Add((NotifyType.Error,
                string.Format(await localizationService.GetResourceAsync("Plugins.Payments.RedsysPayment.TestConnection.UrlError"), failed)));

            return messages;
        }

        if (settings == null || !IsConfigured(settings))
        {
            messages.Add((NotifyType.Error,
                await localizationService.GetResourceAsync("Plugins.Payments.RedsysPayment.TestConnection.NotConfigured")));

            return messages;
        }

        // Only the host name of the REST URL is used, for messages and the log.
        var host = new Uri(RedsysApiClient.GetRestUrl(settings)).Host;

        // A fresh order number is used for both the operation and the query.
        var orderNumber = RedsysOrderNumber.New();

        try
        {
            var result = await apiClient.SendOperationAsync(settings, BuildOperationParameters(settings, orderNumber, 1, 978, "Test"));

            // A result that comes back without an exception is reported as an error; the operation
            // check passes only through a RedsysException classified as Success.
            messages.Add((NotifyType.Error,
                string.Format(await localizationService.GetResourceAsync("Plugins.Payments.RedsysPayment.TestConnection.OperationError"),
                    "Ds_Response " + result.Response, result.ResponseDescription ?? "")));
        }
        catch (RedsysException ex)
        {
            // The exception code decides the message. Success uses the OperationRefused text with
            // host and code, signature and merchant errors get their own texts, and anything else
            // falls to the generic operation error.
            switch (RedsysResponseCodes.ClassifyTestCode(ex.Code))
            {
                case RedsysTestOutcome.Success:
                    messages.Add((NotifyType.Success,
                        string.Format(await localizationService.GetResourceAsync("Plugins.Payments.RedsysPayment.TestConnection.OperationRefused"),
                            host + " — " + ex.Code)));
                    break;

                case RedsysTestOutcome.SignatureError:
                    messages.Add((NotifyType.Error,
                        await localizationService.GetResourceAsync("Plugins.Payments.RedsysPayment.TestConnection.SignatureError")));
                    break;

                case RedsysTestOutcome.MerchantError:
                    messages.Add((NotifyType.Error,
                        string.Format(await localizationService.GetResourceAsync("Plugins.Payments.RedsysPayment.TestConnection.MerchantError"), ex.Code)));
                    break;

                default:
                    messages.Add((NotifyType.Error,
                        string.Format(await localizationService.GetResourceAsync("Plugins.Payments.RedsysPayment.TestConnection.OperationError"),
                            ex.Code, ex.Description ?? ex.Message)));
                    break;
            }
        }
        catch (Exception ex)
        {
            // Failures other than RedsysException are reported with the exception message, and the
            // test still goes on to the query.
            messages.Add((NotifyType.Error,
                string.Format(await localizationService.GetResourceAsync("Plugins.Payments.RedsysPayment.TestConnection.OperationError"),
                    "Request failed", ex.Message)));
        }

        var query = await apiClient.QueryTransactionAsync(settings, orderNumber, settings.MerchantCode);

        // Only the not-found code counts as a good query, since the order number is new; any other
        // answer, including an empty one, is reported as an error.
        if (string.Equals(query.ErrorCode, RedsysResponseCodes.QueryNotFound, StringComparison.OrdinalIgnoreCase))
        {
            messages.Add((NotifyType.Success,
                await localizationService.GetResourceAsync("Plugins.Payments.RedsysPayment.TestConnection.QueryOk")));
        }
        else
        {
            messages.Add((NotifyType.Error,
                string.Format(await localizationService.GetResourceAsync("Plugins.Payments.RedsysPayment.TestConnection.QueryError"),
                    (query.ErrorCode + ": " + query.ErrorDescription).Trim())));
        }

        if (verboseLogging)
        {
            // The secret key appears in the log only in masked form.
            await LogAsync($"Redsys test ({host}): merchant {settings.MerchantCode} terminal {settings.Terminal}, key {RedsysApiClient.MaskKey(settings.SecretKey)}, version {settings.SignatureVersion}. {string.Join(" | ", messages.Select(m => $"{m.Type}: {m.Message}"))}");
        }

        return messages;
    }

    #endregion

    #region Recording a payment manually

    /// <inheritdoc />
    public virtual async Task SaveOrderNoteAsync(Order order, string note, bool error = false, bool displayToCustomer = false)
    {
        // Error notes are written to the log as well as stored on the order.
        if (error)
            await logger.ErrorAsync(note);

        //Note
        await orderService.InsertOrderNoteAsync(new OrderNote
        {
            OrderId = order.Id,
            Note = note,
            DisplayToCustomer = displayToCustomer,
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    #endregion
}
