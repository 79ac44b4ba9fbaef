/*
 * Adds one button to the host's plug-in menu and keeps at most one QR settings window open: each
 * press closes and disposes the previous window before creating a new one. Dispose closes any open
 * window first and then removes the button from the menu.
 */
using System;
using Resto.Front.Api;

namespace RenviNo.SyrvePOS.SmartKitchenScreenPlugin
{
    /// <summary>
    /// The plug-in's entry in the host's plug-in menu; pressing it shows the QR settings window.
    /// </summary>
    internal sealed class PluginButtons : IDisposable
    {
        private readonly TranslationService l10n;
        private readonly IDisposable settingsButton;
        private QrSettingsForm settingsForm;

        public PluginButtons(TranslationService l10n)
        {
            this.l10n = l10n;
            settingsButton = PluginContext.Operations.AddButtonToPluginsMenu(l10n.GetString("button-qr-settings"), ShowSettingsForm);
        }

        private void ShowSettingsForm()
        {
            CloseSettingsForm();
            // The form gets this instance, which holds a reference back to the buttons that opened
            // it.
            settingsForm = new QrSettingsForm(this, l10n);
            settingsForm.Show();
        }

        public void CloseSettingsForm()
        {
            settingsForm?.Close();
            settingsForm?.Dispose();
            settingsForm = null;
        }

        public void Dispose()
        {
            CloseSettingsForm();
            settingsButton.Dispose();
        }
    }
}
