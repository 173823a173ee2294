using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;

namespace MelveVo.Plugin.Payments.RedsysPayment
{
    /// <summary>
    /// Represents an event consumer when SystemWarningModel prepared on create all system warnings
    /// </summary>
    public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
    {
        #region Fields

        private readonly TestDataPlugin _testDataPlugin;

        #endregion

        #region Ctor

        public SystemWarningCreatedEventConsumer(TestDataPlugin testDataPlugin)
        {
            _testDataPlugin = testDataPlugin;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Handle event
        /// </summary>
        /// <param name="eventMessage">Event</param>
        public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
        {
            var message = await _testDataPlugin.GetMessageAboutLicenceAsync();
            if (string.IsNullOrEmpty(message))
                return;

            //add this message to the list of the system warnings
            eventMessage.SystemWarnings.Add(
                new SystemWarningModel
                {
                    Level = SystemWarningLevel.CopyrightRemovalKey,
                    Text = $"{PluginLog.SystemName} {message}",
                    DontEncode = true
                });
        }

        #endregion
    }
}
