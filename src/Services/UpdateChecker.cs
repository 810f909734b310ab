/*
 * Compares the executing assembly's version with the LicenseServer component version returned by
 * UpdateApiClient, and shows a single UpdateAvailableMessage window when the remote version is
 * higher. CheckForUpdate runs one check. StartUpdateCheckingLoop starts a background loop, at most
 * once, that checks every thirty minutes until Stop cancels it. The "no updates" message and error
 * dialogs appear only for checks that ask for them.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ObdeDex.Enums;
using ObdeDex.Helpers;
using ObdeDex.Models;
using ObdeDex.Views;
using Localization = ObdeDex.Helpers.Localization;

namespace ObdeDex.Services
{
    /// <summary>Проверка обновлений</summary>
    public sealed class UpdateChecker
    {
        private static readonly TimeSpan CheckPeriod = TimeSpan.FromMinutes(30);

        private static readonly Lazy<UpdateChecker> LazyInstance =
            new Lazy<UpdateChecker>(() => new UpdateChecker(), LazyThreadSafetyMode.ExecutionAndPublication);

        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// The first StartUpdateCheckingLoop call sets this to 1, and every later call returns
        /// early, including calls made after Stop.
        /// </summary>
        private int _loopStarted;
        private UpdateAvailableMessage _updateAvailableMessage;

        private UpdateChecker()
        {
        }

        /// <summary>Экземпляр</summary>
        public static UpdateChecker Instance => LazyInstance.Value;

        /// <summary>Проверить обновления</summary>
        /// <param name="showMessageIfNoUpdates">Нужно ли отправить сообщение если обновлений нет</param>
        public void CheckForUpdate(bool showMessageIfNoUpdates)
        {
            // The returned task is not awaited, because DoWorkAsync catches its own exceptions.
            DoWorkAsync(showMessageIfNoUpdates);
        }

        /// <summary>Периодическая проверка обновлений в фоне</summary>
        public void StartUpdateCheckingLoop()
        {
            if (Interlocked.Exchange(ref _loopStarted, 1) == 1)
                return;
            var token = _cancellationTokenSource.Token;
            Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // The first automatic check happens thirty minutes after the loop starts,
                        // not immediately.
                        await Task.Delay(CheckPeriod, token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }

                    await DoWorkAsync(false).ConfigureAwait(false);
                }
            }, token);
        }

        /// <summary>Остановить</summary>
        public void Stop()
        {
            _cancellationTokenSource.Cancel();
        }

        private async Task DoWorkAsync(bool showMessageIfNoUpdates)
        {
            try
            {
                // While the update window reports itself open, the check is skipped entirely, so
                // no request is made and no second window is stacked.
                if (UpdateAvailableMessage.IsOpened)
                    return;
                var components = await UpdateApiClient.GetAllComponentsAsync().ConfigureAwait(false);
                var lsComponent = components?.FirstOrDefault(c => c.ComponentType == ComponentType.LicenseServer);
                if (lsComponent == null)
                    return;
                var remoteVersion = lsComponent.Version;
                var currentVersion = Assembly.GetExecutingAssembly().GetName().Version;
                // System.Version compares component by component, so for example 1.2.10 counts as
                // newer than 1.2.9.
                if (currentVersion < remoteVersion)
                    ShowUpdateAvailableMessage();
                else if (showMessageIfNoUpdates)
                    ViewHelpers.ShowMessage(Localization.GetItem("m6"), MessageBoxImage.Asterisk);
            }
            catch (Exception ex)
            {
                // A background check fails silently apart from the Statistic report, while a
                // user-requested check also shows the exception.
                if (showMessageIfNoUpdates)
                    ViewHelpers.ShowException(ex);
                Statistic.SendException(ex);
            }
        }

        private void ShowUpdateAvailableMessage()
        {
            // _updateAvailableMessage is read and set only inside this callback and the Closed
            // handler. If a window already exists, it is focused instead of opening another.
            ViewHelpers.OnUiThread(() =>
            {
                // проверяем открыто ли окно и если Да - выводим его на передний план
                if (_updateAvailableMessage != null)
                {
                    _updateAvailableMessage.Focus();
                }
                else
                {
                    _updateAvailableMessage = new UpdateAvailableMessage();
                    _updateAvailableMessage.Closed += UpdateAvailableMessageOnClosed;
                    _updateAvailableMessage.Show();
                }
            });
        }

        private void UpdateAvailableMessageOnClosed(object sender, EventArgs e)
        {
            // Unsubscribing and clearing the field lets the next detected update open a new
            // window.
            if (sender is UpdateAvailableMessage msg)
                msg.Closed -= UpdateAvailableMessageOnClosed;
            _updateAvailableMessage = null;
        }
    }
}
