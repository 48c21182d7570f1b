/*
 * A WPF sign-in popup that writes the typed email, password and server choice into
 * ApplicationManager and starts an RmsService login, either with credentials or with an external
 * OAuth provider. A successful login is not handled in the click handlers; instead the window sets
 * Completed and closes itself when RmsService raises UserChanged with a non-null user. One
 * CancellationTokenSource in connectCTS is shared by a connect attempt and the MFA steps that
 * follow it, and each new connect click cancels the previous one. When login throws
 * MfaTokenException, the provider list is shown, picking a provider requests a code, and verifying
 * that code completes the login. Errors go through SetErrorMessage, which also clears the stored
 * account.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Diagnostics;
using WhiteboardBase;
using System.Threading;

namespace ClientVelvevo
{
	/// <summary>
	/// Interaction logic for SignInWindow.xaml
	/// </summary>
	public partial class SignInWindow : PopWindow, ISingleWindow
	{
		#region Dependency Properties

		public static readonly DependencyProperty DummyProperty = DependencyProperty.Register(
			"Dummy", typeof(string), typeof(SignInWindow), new PropertyMetadata(null));

		/// <summary>
		/// Read-only dependency property that is written through this key by the private setter of
		/// IsBusy; the metadata flags make a change re-run measure, arrange and render.
		/// </summary>
		public static readonly DependencyPropertyKey IsBusyPropertyKey = DependencyProperty.RegisterReadOnly(
			nameof(IsBusy), typeof(bool), typeof(SignInWindow),
			new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsMeasure |
				FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender));

		public static readonly DependencyProperty IsBusyProperty = IsBusyPropertyKey.DependencyProperty;

		#endregion

		#region Properties

		public bool Completed { get; private set; }

		public string Dummy
		{
			get { return (string)GetValue(DummyProperty); }
			set { SetValue(DummyProperty, value); }
		}

		public bool IsBusy
		{
			get { return (bool)GetValue(IsBusyProperty); }
			private set => SetValue(IsBusyPropertyKey, value);
		}

		#endregion

		#region Fields

		/// <summary>
		/// Replaced at the start of each connect click and cancelled and disposed on unload; the
		/// MFA handlers reuse its token, so a new connect attempt also cancels MFA calls still in
		/// flight.
		/// </summary>
		private CancellationTokenSource connectCTS;

		/// <summary>
		/// Stays (0,0) when the parameterless constructor is used, which OnLoaded reads as "no
		/// position given".
		/// </summary>
		private Point callingPoint;

		#endregion

		#region Constructors

		public SignInWindow()
		{
			this.InitializeComponent();

			this.MakeDragging();
		}

		public SignInWindow(Point callingPoint) : this()
		{
			this.callingPoint = callingPoint;
		}

		#endregion

		#region Overrides

		protected override void OnLoaded()
		{
			base.OnLoaded();

			// The origin counts as "not given", so a caller that really passes (0,0) gets no
			// repositioning.
			if (this.callingPoint != new Point(0, 0))
			{
				MoveBelowCallingPoint(this.callingPoint);
			}

			// Subscribed here and removed in OnUnloaded, so the handler is attached only while the
			// window is loaded.
			RmsService.Default.UserChanged += Default_UserChanged;

			this.UpdateLayout();

			this.email.Focus();
		}

		protected override void OnUnloaded()
		{
			RmsService.Default.UserChanged -= Default_UserChanged;

			// Cancelling before disposing runs the callbacks registered on the token, which reset
			// the button and IsBusy, and makes pending awaits stop.
			this.connectCTS?.TryCancel();
			this.connectCTS?.Dispose();

			base.OnUnloaded();
		}

		#endregion

		#region Event Handlers

		private void HandleRequestNavigate(object sender, RoutedEventArgs e)
		{
			// Sources that are not hyperlinks leave the event unhandled.
			if (!(e.OriginalSource is Hyperlink hl))
			{
				return;
			}

			// Any failure while building the URL or starting the process is swallowed, and the
			// event is still marked handled.
			try
			{
				var url = hl.NavigateUri.ToString().Trim();

				// The server URL loses its trailing slash first, so a server ending in "/"
				// followed by a link path starting with "/" gives a single slash.
				if (url.Contains("{WebAppServerUrl}"))
				{
					url = url.Replace("{WebAppServerUrl}", RmsService.Default.GetWebAppServerUrl().TrimEnd('/'));
				}

				Process.Start(new ProcessStartInfo(url) { WindowStyle = ProcessWindowStyle.Maximized });
			}
			catch
			{
			}

			e.Handled = true;
		}

		private void Default_UserChanged(object sender, EventArgs e)
		{
			// A change to a null user, such as a sign-out, is ignored.
			if (RmsService.Default.User != null)
			{
				this.Completed = true;
				this.TryClose();
			}
		}

		private async void ButtonRmsConnection_Click(object sender, RoutedEventArgs e)
		{
			var button = sender as FrameworkElement;

			// Cancelling the earlier attempt fires its registered callback to restore the UI, and
			// makes its catch and finally skip their UI updates.
			this.connectCTS?.TryCancel();
			this.connectCTS?.Dispose();
			this.connectCTS = new CancellationTokenSource();
			var cancel = this.connectCTS.Token;

			try
			{
				button.IsHitTestVisible = false;
				this.IsBusy = true;
				// Once the token is cancelled, finally no longer resets the UI, so this callback
				// does it instead.
				cancel.Register(() =>
				{
					button.IsHitTestVisible = true;
					this.IsBusy = false;
				});
				this.Completed = false;

				// The validation returns run through finally, which re-enables the button because
				// the token is not cancelled.
				if (string.IsNullOrWhiteSpace(this.email.Text))
				{
					errorEmail.Visibility = Visibility.Visible;
					this.email.BorderBrush = Converter.ToColorBrush(Colors.Red);
					return;
				}

				else
				{
					errorEmail.Visibility = Visibility.Hidden;
					this.email.BorderBrush = Converter.ToColorBrush("#3b80df");
				}

				if (string.IsNullOrEmpty(this.password.Password))
				{
					errorPassword.Visibility = Visibility.Visible;
					this.password.BorderBrush = Converter.ToColorBrush(Colors.Red);
					return;
				}
				
				else
				{
					errorPassword.Visibility = Visibility.Hidden;
					this.password.BorderBrush = Converter.ToColorBrush("#3b80df");
				}

				// An empty corporate server field turns corporate mode off and falls back to the
				// owner customization's URL.
				if (ApplicationManager.Default.UseCorporateServer)
				{
					if (string.IsNullOrEmpty(this.corporateServerTbx.Text))
					{
						ApplicationManager.Default.UseCorporateServer = false;
						ApplicationManager.Default.RmsServerUrl = AppBase.Current.OwnerCustomizations.RmsServerUrl;
					}
					else
						ApplicationManager.Default.RmsServerUrl = this.corporateServerTbx.Text;
				}

				ApplicationManager.Default.RmsUserName = this.email.Text;
				ApplicationManager.Default.RmsUserPassword = this.password.Password;

				await RmsService.Default.LoginAsync(cancel);
			}
			catch (Exception ex)
			{
				// A cancelled attempt shows no error and logs nothing.
				if (!cancel.IsCancellationRequested)
				{
					if (ex is MfaTokenException mfaEx)
					{
						// After the challenge is awaited, finally still runs and re-enables the
						// button.
						await TryMfaChallengeAsync(mfaEx.Info, cancel);
						return;
					}

					ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
					SetErrorMessage(RmsService.Default.NormalizeLoginErrorMessage(ex));
				}
			}
			finally
			{
				if (!cancel.IsCancellationRequested)
				{
					button.IsHitTestVisible = true;
					this.IsBusy = false;
				}
			}
		}

		/// <summary>
		/// Same flow as the credential login, without any field validation; the provider comes from
		/// the clicked button's Tag.
		/// </summary>
		private async void ConnectWithButtonEx_Click(object sender, RoutedEventArgs e)
		{
			var button = sender as FrameworkElement;

			this.connectCTS?.TryCancel();
			this.connectCTS?.Dispose();
			this.connectCTS = new CancellationTokenSource();
			var cancel = this.connectCTS.Token;

			try
			{
				this.Completed = false;

				if (ApplicationManager.Default.UseCorporateServer)
				{
					if (string.IsNullOrEmpty(this.corporateServerTbx.Text))
					{
						ApplicationManager.Default.UseCorporateServer = false;
						ApplicationManager.Default.RmsServerUrl = AppBase.Current.OwnerCustomizations.RmsServerUrl;
					}
					else
						ApplicationManager.Default.RmsServerUrl = this.corporateServerTbx.Text;
				}

				// The button is disabled and IsBusy set only when LoginWithExternalProviderAsync
				// invokes this callback, so until then the window stays clickable.
				await RmsService.Default.LoginWithExternalProviderAsync(
					Converter.ToEnum<OAuthProviderType>(button.Tag), () =>
					{
						button.IsHitTestVisible = false;
						this.IsBusy = true;
						cancel.Register(() =>
						{
							button.IsHitTestVisible = true;
							this.IsBusy = false;
						});
					}, cancel);
			}
			catch (Exception ex)
			{
				if (!cancel.IsCancellationRequested)
				{
					if (ex is MfaTokenException mfaEx)
					{
						await TryMfaChallengeAsync(mfaEx.Info, cancel);
						return;
					}

					ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
					SetErrorMessage(RmsService.Default.NormalizeLoginErrorMessage(ex));
				}
			}
			finally
			{
				if (!cancel.IsCancellationRequested)
				{
					button.IsHitTestVisible = true;
					this.IsBusy = false;
				}
			}
		}

		private void ButtonCloseError_Click(object sender, RoutedEventArgs e)
		{
			errorMessage.Text = String.Empty;
			errorGrid.Visibility = Visibility.Hidden;

			if (mfaCode.IsVisible)
			{
				mfaCode.Focus();
			}
			else if (password.IsVisible && !string.IsNullOrEmpty(this.Dummy) && !string.IsNullOrEmpty(this.email.Text))
			{
				// Clearing Dummy means the next close will not move focus to the password box
				// again until Dummy is set once more.
				this.Dummy = "";
				password.Focus();
			}
		}

		private void SetErrorMessage(string message)
		{
			// Every error shown clears the account in ApplicationManager; a null message falls
			// back to the localized "connection not successful" text.
			ApplicationManager.Default.ClearRmsAccount();
			this.errorMessage.Text = message ?? LanguageDictionary.Default.GetValue("DialogConnectionNotSuccessful");
			this.errorGrid.Visibility = Visibility.Visible;
			this.mfaProvidersContainer.Visibility = Visibility.Hidden;
		}

		private async Task TryMfaChallengeAsync(string mfaToken, CancellationToken cancel)
		{
			try
			{
				// Failures here are shown but not logged, unlike the other handlers.
				var providers = await RmsService.Default.SendMfaChallengeAsync(mfaToken, cancel);
				mfaProvidersContainer.DataContext = providers;
				mfaProvidersContainer.Visibility = Visibility.Visible;
			}
			catch (Exception ex)
			{
				if (!cancel.IsCancellationRequested)
				{
					SetErrorMessage(RmsService.Default.NormalizeLoginErrorMessage(ex));
				}
			}
		}

		private async void MfaProviderButtonEx_Click(object sender, RoutedEventArgs e)
		{
			var button = sender as Button;
			// Before any connect click there is no source, and CancellationToken.None means the
			// registered callback can never fire.
			var cancel = this.connectCTS?.Token ?? CancellationToken.None;
			try
			{
				button.IsHitTestVisible = false;
				this.IsBusy = true;
				cancel.Register(() =>
				{
					button.IsHitTestVisible = true;
					this.IsBusy = false;
				});

				// The clicked button's DataContext supplies the MFA token and provider type used
				// for the code request.
				var providerInfo = button.DataContext as MfaProviderChallenge;

				await RmsService.Default.RequireMfaCodeAsync(providerInfo.MfaToken, providerInfo.ProviderType, cancel);

				// The code container gets the same challenge object, and the verify button reads
				// MfaToken from its own DataContext.
				mfaCodeContainer.DataContext = providerInfo;
				mfaCodeContainer.Visibility = Visibility.Visible;
				mfaCode.Text = "";
				mfaCode.Focus();
			}
			catch (Exception ex)
			{
				if (!cancel.IsCancellationRequested)
				{
					ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
					SetErrorMessage(LanguageDictionary.Default.GetValue("MfaErrorCode"));
				}
			}
			finally
			{
				if (!cancel.IsCancellationRequested)
				{
					button.IsHitTestVisible = true;
					this.IsBusy = false;
				}
			}
		}

		private async void ButtonMfaCodeVerification_Click(object sender, RoutedEventArgs e)
		{
			var button = sender as Button;
			var cancel = this.connectCTS?.Token ?? CancellationToken.None;

			try
			{
				button.IsHitTestVisible = false;
				this.IsBusy = true;
				cancel.Register(() =>
				{
					button.IsHitTestVisible = true;
					this.IsBusy = false;
				});

				// An empty code is thrown so it takes the catch path, which clears the field and
				// shows the MFA error.
				if (string.IsNullOrEmpty(this.mfaCode.Text))
				{
					throw new NullReferenceException("Code is empty");
				}

				var providerInfo = button.DataContext as MfaProviderChallenge;

				// Success is handled through UserChanged, which closes the window.
				await RmsService.Default.LoginWithMfaCodeAsync(this.mfaCode.Text, providerInfo.MfaToken, cancel);
			}
			catch (Exception)
			{
				if (!cancel.IsCancellationRequested)
				{
					this.mfaCode.Text = "";
					SetErrorMessage(LanguageDictionary.Default.GetValue("MfaErrorCode"));
				}
			}
			finally
			{
				if (!cancel.IsCancellationRequested)
				{
					button.IsHitTestVisible = true;
					this.IsBusy = false;
				}
			}
		}

		private void ButtonMfaBack_Click(object sender, RoutedEventArgs e)
		{
			// Back goes one step at a time: it hides code entry first, and the provider list on
			// the next click.
			if (mfaCodeContainer.IsVisible)
			{
				mfaCodeContainer.Visibility = Visibility.Hidden;
			}
			else
			{
				mfaProvidersContainer.Visibility = Visibility.Hidden;
			}
		}
		#endregion
	}
}
