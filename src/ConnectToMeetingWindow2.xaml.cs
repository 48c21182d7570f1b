/*
 * Implements a draggable pop-up window for joining a meeting, built on a base that places pop-ups
 * next to the point that opened them and clears text-field focus on pointer presses. On load, the
 * user name is pre-filled from the first non-empty of three sources, and the meeting ID and PIN
 * from the last successful join. The Connect button runs ConnectToServerAsync, which cancels any
 * previous attempt and publishes a "JoinToMeeting" message with a completion callback. While that
 * runs, a Closing handler blocks closing unless userClosed is set. A success closes the window,
 * while an error shows the message and clears the PIN.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using WhiteboardBase;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using WhiteboardBase.TouchUtils;
using System.ComponentModel;
using System.Linq;
using WhiteboardBase.GraphicsUtils;
using System.Windows.Threading;

namespace ClientVelvevo
{
   public class PopWindow : BaseWindow 
   {
        /// <summary>
        /// Centres the window horizontally on the point and puts its top edge at the point's
        /// height, with both coordinates multiplied by the DPI factor. UpdateLayout runs first so
        /// ActualWidth is measured before it is used.
        /// </summary>
        protected void MoveBelowCallingPoint(Point originPoint)
        {
            this.UpdateLayout();
            var dpi = this.GetDpiFactor();
            this.WindowStartupLocation = WindowStartupLocation.Manual;
            this.Left = Converter.ToInteger(originPoint.X * dpi - this.ActualWidth / 2, 0, null);
            this.Top = Converter.ToInteger(originPoint.Y * dpi, 0, null);
        }

        /// <summary>
        /// Puts the left edge at the point and centres the window vertically on it. Then it clamps
        /// the window to the primary screen with a 10-unit margin. Example at factor 1: height 200
        /// and point Y 50 give Top -50, which becomes 10; on a 1080-high screen, Top 950 overflows,
        /// so it becomes 1080 - 200 - 10 = 870.
        /// </summary>
        protected void MoveRightCallingPoint(Point originPoint)
        {
            int MARGEN_DE_SEGURIDAD = 10;
            this.UpdateLayout();
            var dpi = this.GetDpiFactor();
            this.WindowStartupLocation = WindowStartupLocation.Manual;
            this.Left = Converter.ToInteger(originPoint.X * dpi, 0, null);
            this.Top = Converter.ToInteger(originPoint.Y * dpi - this.ActualHeight / 2, 0, null);
            if (this.Top < 0) this.Top = MARGEN_DE_SEGURIDAD;
            else if (this.Top + this.ActualHeight > SystemParameters.PrimaryScreenHeight) this.Top = SystemParameters.PrimaryScreenHeight - this.ActualHeight - MARGEN_DE_SEGURIDAD;
        }

        protected override void OnTouchDown(TouchEventArgs e)
        {
            base.OnTouchDown(e);
            ClearFocus();
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            this.ClearFocus();
        }

        //clearing focus (TextBox)
        private void ClearFocus()
        {
            var focusedEl = Keyboard.FocusedElement;
            var dependencyObj = focusedEl as DependencyObject;

            if (dependencyObj != null)
            {
                if (focusedEl is TextBoxBase || focusedEl is PasswordBox)
                {
                    Keyboard.ClearFocus();
                    FocusManager.SetFocusedElement(FocusManager.GetFocusScope(dependencyObj), null);
                }
            }
        }
    }

    /// <summary>
    /// Lógica de interacción para ConnectToMeetingWindow.xaml
    /// </summary>
    public partial class ConnectToMeetingWindow2 : PopWindow, ISingleWindow
    {        
        /// <summary>
        /// When false, StopClosing cancels any close while a connection attempt has the handler
        /// attached. The close button, ForceClose and the app-wide close message set it to true.
        /// </summary>
        private bool userClosed = false;
        private Point callingPoint;
        /// <summary>
        /// Belongs to the current connection attempt only; StopAllPendingActions cancels and
        /// replaces it before each new attempt and on unload.
        /// </summary>
        private CancellationTokenSource connectCTS;
        public bool IsBusy
        {
            get { return (bool)GetValue(IsBusyProperty); }
            private set { SetValue(IsBusyPropertyKey, value); }
        }

        /// <summary>
        /// Read-only to outside code; only this class can set it, through the key. Changing it
        /// triggers measure, arrange and render, so layout bound to it updates.
        /// </summary>
        public static readonly DependencyPropertyKey IsBusyPropertyKey = DependencyProperty.RegisterReadOnly("IsBusy", typeof(bool), typeof(ConnectToMeetingWindow2), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty IsBusyProperty = ConnectToMeetingWindow2.IsBusyPropertyKey.DependencyProperty;

        public static readonly DependencyPropertyKey FromExternalDataPropertyKey = DependencyProperty.RegisterReadOnly("FromExternalData", typeof(bool), typeof(ConnectToMeetingWindow2), new FrameworkPropertyMetadata(false));
        public static readonly DependencyProperty FromExternalDataProperty = ConnectToMeetingWindow2.FromExternalDataPropertyKey.DependencyProperty;

        public ConnectToMeetingWindow2()
        {
            this.InitializeComponent();
            //Se activa el movimiento
            this.MakeDragging();
        }
        public ConnectToMeetingWindow2(Point callingPoint) : this()
        {
            this.callingPoint = callingPoint;
        }        

        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            this.userClosed = true;
            this.TryClose();
        }
        protected override void OnLoaded()
        {
            base.OnLoaded();
            MousePointerDevice.RegisterEvents(this.MainGrid);
            //Se rellena el campo del nombre del usuario con el usuario registrado o con el utlimo nombre introducido, si no hay usuario registrado
            var userNickname = RmsService.Default.User?.NickName;
            // Fallback order: the registered user's nickname, then the last nickname given to the
            // meeting manager, then the application user name.
            if (string.IsNullOrEmpty(userNickname)) userNickname = ClientMeetingManager.Default.UserNickname;
            if (string.IsNullOrEmpty(userNickname)) userNickname = ApplicationManager.Default.Username;
            this.UserNickname.Text = userNickname;
            // se ponen los datos de la última reunion
            if (lastServerConnection != null)
            {
                MeetingId.Text = lastServerConnection.MeetingId;
                PIN.SetPassword(lastServerConnection.PIN);
            }
            //Si ya hay texto en el campo de la ID de la reunion, se pone el foco en el campo del PIN, en caso contrario en el de la ID de la reunion
            if (!string.IsNullOrEmpty(this.MeetingId.Text)) this.PIN.Focus();
            else this.MeetingId.Focus();

            // Lets a close that starts elsewhere in the app get past StopClosing even during a
            // connection attempt.
            Messenger.Default.RegisterAction(this, "AppCloseCurrentMeeting", new Action(() => { userClosed = true; }));

            // mover la ventana debajo del icono que inicio la ventana
            MoveBelowCallingPoint(this.callingPoint);
        }        

        /// <summary>
        /// Detaches the close guard and the message registration, then cancels any running attempt
        /// so its callbacks don't act on an unloaded window.
        /// </summary>
        protected override void OnUnloaded()
        {
            base.OnUnloaded();
            this.Closing -= StopClosing;
            Messenger.Default.UnregisterAction(this);
            this.StopAllPendingActions();
        }

        /// <summary>
        /// Static, so every instance of this window shares it. It is set only inside the completion
        /// callback of a join that was not reported as an error.
        /// </summary>
        static ServerConnection lastServerConnection = null;

        void StopClosing(object sender, CancelEventArgs e)
        {
            e.Cancel = !this.userClosed;
        }
        void ForceClose()
        {
            this.userClosed = true;
            // For a window opened with ShowDialog, this gives the caller true as the dialog result
            // on success.
            if (this.IsModal()) this.DialogResult = true;
            this.TryClose();
        }
        private void TextBoxEx_TextChanged(object sender, TextChangedEventArgs e)
        {
            var target = sender as TextBoxEx;

            // Only the first change is looked at, and only insertions are reformatted, so deleting
            // text never adds separators back.
            var change = e.Changes.FirstOrDefault();
            if (change?.AddedLength > 0)
            {
                var caretIndex = target.CaretIndex;
                var isCaretAtEnd = caretIndex == target.Text.Length;
                target.Text = target.Text.FormatToSerialString(3, "-", 11);
                // A caret at the end follows the new end, past any separators that were added;
                // otherwise it returns to its old index.
                target.CaretIndex = (isCaretAtEnd ? target.Text.Length : caretIndex);
            }
        }
        private void ButtonCloseError_Click(object sender, RoutedEventArgs e)
        {
            this.errorMessage.Text = string.Empty;            
            this.errorGrid.Visibility = Visibility.Collapsed;
        }

        private async void ButtonConnect_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;

            try
            {
                button.IsEnabled = false;
                await Task.Delay(AppBase.ClickAnimationTime);
                // The window may have started closing during the click-animation delay; if so, no
                // connection is attempted.
                if (this.isClosing) return;
                var url = ApplicationManager.Default.RmsServerUrl;
                var pin = this.PIN.Password;
                var meetingId = this.MeetingId.Text;
                var userName = this.UserNickname.Text;

                await ConnectToServerAsync(url, userName, meetingId, pin, true);
            }
            catch
            {
            }
            finally
            {
                // Any exception from the attempt is swallowed, and the button is always enabled
                // again.
                button.IsEnabled = true;
            }
        }

        private async Task<bool> ConnectToServerAsync(string url, string userName, string meetingId, string pin, bool saveToHistory = false)
        {
            bool completed = false;
            // Cancelling the previous attempt makes its finally block skip the IsBusy, close and
            // PIN steps, because its token is now cancelled.
            this.StopAllPendingActions();
            this.connectCTS = new CancellationTokenSource();
            var cancellationToken = this.connectCTS.Token;

            try
            {
                if (string.IsNullOrEmpty(url))
                {
                    errorMessage.Text = LanguageDictionary.Default.GetValue("ConnectMeetingUrlNotValid");
                    errorGrid.Visibility = Visibility.Visible;
                    // The finally block still runs after this return: it clears and focuses the
                    // PIN and resets IsBusy.
                    return false;
                }

                // Removing the handler before adding it keeps exactly one subscription when
                // attempts are repeated.
                this.Closing -= this.StopClosing;
                this.Closing += this.StopClosing;
                this.userClosed = false;

                this.IsBusy = true;
                // If the attempt is cancelled from outside, this clears the busy state, because
                // the finally block then skips its own reset.
                cancellationToken.Register(() => { this.IsBusy = false; });

                // Pumps pending messages at Background priority so the busy state can render
                // before the join message is sent.
                await this.Dispatcher.InvokeAsync(() => { System.Windows.Forms.Application.DoEvents(); }, DispatcherPriority.Background);
                cancellationToken.ThrowIfCancellationRequested();

                var serverConnection = new ServerConnection()
                {
                    ServerUrl = url,
                    MeetingId = meetingId,
                    PIN = pin,
                    UserName = userName
                };

                // La primera vez que muestra el blocking la pantalla queda "visible" detrás por lo que se pone oculta mientras tiene la ventana de espera, una vez mostrado el blocking, se pone invisible y ya lo dejapara cuando se cierra
                Action afterBlockingStartedAction = () => { if (AppBase.Current.IsWhiteboardActive) this.Visibility = Visibility.Hidden; };
                Action<ActionResult<Meeting>> completeAction = (resultAction) =>
                {
                    var error = resultAction.Error;
                    // An OperationCanceledException is not shown to the user as an error. Any
                    // other error clears the busy state, displays its message and leaves completed
                    // false.
                    if (error != null && !(error is OperationCanceledException))
                    {
                        this.IsBusy = false;                        
                        System.Windows.Forms.Application.DoEvents();
                        this.errorMessage.Text = error.Message;
                        errorGrid.Visibility = Visibility.Visible;
                        return;
                    }

                    completed = true;
                    lastServerConnection = serverConnection;
                };

                await Messenger.Default.NotifyAsync("JoinToMeeting", serverConnection, true, completeAction, afterBlockingStartedAction, cancellationToken);
            }
            catch
            {
                completed = false;
            }
            finally
            {
                this.Closing -= StopClosing;
                // The window was hidden once the blocking display started; it is shown again
                // unless the join completed.
                if (this.Visibility == Visibility.Hidden && !completed) this.Visibility = Visibility.Visible; //si se ha entrado en busy, ponemos la ventana otra vez visible en caso de error o cancelada

                // Only the attempt that was not cancelled decides the outcome: it closes the
                // window on success, or clears and focuses the PIN for another try.
                if (!cancellationToken.IsCancellationRequested)
                {
                    this.IsBusy = false;
                    if (completed) this.ForceClose();
                    else
                    {
                        this.PIN.SetPassword("");
                        this.PIN.Focus();
                    }
                }
            }
            return completed;

        }

        #region Cancellation

        private void StopAllPendingActions()
        {
            // Setting the field to null makes a second call do nothing, and keeps a disposed
            // source from being used again.
            this.connectCTS?.TryCancel();
            this.connectCTS?.Dispose();
            this.connectCTS = null;            
        }

        #endregion
    }
}
