using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

namespace WhiteboardBase
{
    /// <summary>A top folder of the file manager: for FolderType.DriveProvider, TypeOptions is the provider's Name.</summary>
    public class FileManagerFolder
    {
        public string Name { get; set; }

        public FolderType FolderType { get; set; }

        public object TypeOptions { get; set; }
    }

    public class FileManagerViewModel : ObservableObject
    {
        private FileManagerFolder selectedRootFolder;

        public ObservableCollection<FileManagerFolder> RootFolders { get; } = new ObservableCollection<FileManagerFolder>();

        /// <summary>The top folder whose content is shown.</summary>
        public FileManagerFolder SelectedRootFolder { get => this.selectedRootFolder; set => Set(ref this.selectedRootFolder, value); }
    }

    /// <summary>
    /// Browses the drive providers: a side list of their root folders, the items of the folder
    /// being shown (a double click opens a folder, Back returns), and a select button that raises
    /// ItemsSelected with the chosen files.
    /// </summary>
    public class FileManager : UserControl
    {
        private static readonly DriveService[] providers = { GoogleDriveService.Default, O365Service.Default };

        private readonly ListBox rootList = new ListBox { DisplayMemberPath = nameof(FileManagerFolder.Name), MinWidth = 120 };
        private readonly ListBox itemList = new ListBox { DisplayMemberPath = nameof(ADManagerItem.Name) };
        private readonly Button selectButton = new ButtonEx { Margin = new Thickness(4) };
        private readonly Stack<ADManagerItem> openedFolders = new Stack<ADManagerItem>();
        private DriveService service;

        public FileManager()
        {
            foreach (var provider in providers)
                this.ViewModel.RootFolders.Add(new FileManagerFolder { Name = provider.Name, FolderType = FolderType.DriveProvider, TypeOptions = provider.Name });
            this.ViewModel.PropertyChanged += ViewModel_PropertyChanged;
            this.rootList.ItemsSource = this.ViewModel.RootFolders;
            this.rootList.SetBinding(Selector.SelectedItemProperty, new Binding(nameof(FileManagerViewModel.SelectedRootFolder)) { Source = this.ViewModel });
            this.itemList.MouseDoubleClick += ItemList_MouseDoubleClick;
            this.itemList.SelectionChanged += (s, e) =>
            {
                this.SelectedItems.Clear();
                foreach (ADManagerItem item in this.itemList.SelectedItems)
                    this.SelectedItems.Add(item);
            };
            this.selectButton.Click += SelectButton_Click;
            var backButton = new ButtonEx { Content = "Back", Margin = new Thickness(4), HorizontalAlignment = HorizontalAlignment.Left };
            backButton.Click += BackButton_Click;

            var content = new DockPanel();
            DockPanel.SetDock(backButton, Dock.Top);
            DockPanel.SetDock(this.selectButton, Dock.Bottom);
            content.Children.Add(backButton);
            content.Children.Add(this.selectButton);
            content.Children.Add(this.itemList);
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(content, 1);
            grid.Children.Add(this.rootList);
            grid.Children.Add(content);
            this.Content = grid;
            this.Loaded += (s, e) => RootFolderLoaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Raised when the top folders are ready, and each time a top folder's content has been shown.</summary>
        public event EventHandler RootFolderLoaded;

        public event EventHandler<IList<ADManagerItem>> ItemsSelected;

        public FileManagerViewModel ViewModel { get; } = new FileManagerViewModel();

        /// <summary>The items chosen in the list.</summary>
        public ObservableCollection<ADManagerItem> SelectedItems { get; } = new ObservableCollection<ADManagerItem>();

        public bool MultiSelectEnabled
        {
            get => this.itemList.SelectionMode != SelectionMode.Single;
            set => this.itemList.SelectionMode = value ? SelectionMode.Extended : SelectionMode.Single;
        }

        /// <summary>Whether items may be dragged out of the list; nothing here offers that.</summary>
        public bool IsDragOutEnabled { get; set; }

        /// <summary>Whether meeting folders are listed; there are none in this program.</summary>
        public bool ShowMeetingFolders { get; set; }

        /// <summary>Whether polls are listed; there are none in this program.</summary>
        public bool ShowPolls { get; set; }

        public bool HideLateralMenu
        {
            get => this.rootList.Visibility != Visibility.Visible;
            set => this.rootList.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
        }

        public string SelectButtonText
        {
            get => this.selectButton.Content as string;
            set => this.selectButton.Content = value;
        }

        /// <summary>The file extensions shown, such as ".pptx"; all when empty.</summary>
        public string[] AllowedExtensions { get; set; } = new string[0];

        private async void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(FileManagerViewModel.SelectedRootFolder))
                return;
            var folder = this.ViewModel.SelectedRootFolder;
            this.service = providers.FirstOrDefault(p => folder?.FolderType == FolderType.DriveProvider && Equals(folder.TypeOptions, p.Name));
            this.openedFolders.Clear();
            if (this.service == null)
            {
                this.itemList.ItemsSource = null;
                return;
            }
            if (this.service.User == null)
                await this.service.TryConnectAsync(true);
            this.itemList.ItemsSource = new ListCollectionView(this.service.Items) { Filter = IsShown };
            RootFolderLoaded?.Invoke(this, EventArgs.Empty);
        }

        private bool IsShown(object item)
        {
            var driveItem = (ADManagerItem)item;
            return driveItem.IsFolder || this.AllowedExtensions == null || this.AllowedExtensions.Length == 0
                || this.AllowedExtensions.Contains(Path.GetExtension(driveItem.Name), StringComparer.OrdinalIgnoreCase);
        }

        private async void OpenFolder(ADManagerItem folder)
        {
            try
            {
                var shown = this.service.SelectedItem;
                await this.service.OpenFolderAsync(folder);
                this.openedFolders.Push(shown);
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
            }
        }

        private void ItemList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (this.itemList.SelectedItem is ADManagerItem item && item.IsFolder)
                OpenFolder(item);
        }

        private async void BackButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.service == null || this.openedFolders.Count == 0)
                return;
            try
            {
                await this.service.OpenFolderAsync(this.openedFolders.Pop());
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
            }
        }

        private void SelectButton_Click(object sender, RoutedEventArgs e)
        {
            var folder = this.SelectedItems.FirstOrDefault(i => i.IsFolder);
            if (folder != null)
                OpenFolder(folder);
            else if (this.SelectedItems.Count > 0)
                ItemsSelected?.Invoke(this, this.SelectedItems.ToList());
        }
    }
}
