/*
 * Builds a square of tiles and shows the enrollment state of the current account, read once at
 * startup from a userBeingEnrolled instance. The user can replace that account with a typed user
 * name and domain or a Microsoft account, and a rejected account is cleared. Each drag from one
 * tile to another is stored as a pair of tile tags in two parallel lists. The enroll button hands
 * those pairs and a theme text to AddUserInfo, then empties the lists for the next round.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using userManagement;

namespace Tiles
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml: shows the account being enrolled, records drags from
    /// tile to tile and hands them to userBeingEnrolled.AddUserInfo.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly userBeingEnrolled EnrolledUser = new userBeingEnrolled();
        /// <summary>
        /// StartIndices and EndIndices stay in step: entry i of each is the source and target tag
        /// of the i-th drag, because OnTileDrop adds to both together and OnEnrollClick clears both
        /// together.
        /// </summary>
        private readonly List<string> StartIndices = new List<string>();
        private readonly List<string> EndIndices = new List<string>();

        public MainWindow()
        {
            InitializeComponent();
            // Touch must reach the tiles as mouse drags.
            InkInputHelper.DisableWPFTabletSupport();

            // One tile per grid cell, and its Tag is the cell index as a string; a 3 by 3 grid
            // gives tags "0" to "8", and these strings are what the drag lists hold.
            for (int index = 0; index < TileGrid.Rows * TileGrid.Columns; index++)
            {
                Border tile = new Border
                {
                    Tag = index.ToString(),
                    Width = 60,
                    Height = 60,
                    Margin = new Thickness(4),
                    Background = Brushes.SteelBlue,
                    AllowDrop = true
                };
                tile.MouseMove += OnTileMouseMove;
                tile.Drop += OnTileDrop;
                TileGrid.Children.Add(tile);
            }

            // getCurrentUserInfo runs before any g_ field is read for the status text, the enroll
            // button and the account label.
            EnrolledUser.getCurrentUserInfo();
            StatusText.Text = "Signed-in account already enrolled: " + YesNo(EnrolledUser.g_isUserAlreadyEnrolled)
                + "\nUsers enrolled: " + EnrolledUser.g_NumUsersEnrolled
                + "\nTrial version: " + YesNo(EnrolledUser.g_isTrialVersion)
                + "\nTrial expired: " + YesNo(EnrolledUser.g_isTrialExpired);
            EnrollButton.IsEnabled = !EnrolledUser.g_isTrialExpired;
            ShowAccount();
            ShowDragCount();
        }

        private static string YesNo(bool value)
        {
            return value ? "yes" : "no";
        }

        private void ShowAccount()
        {
            AccountText.Text = EnrolledUser.g_userSid == null ? "Account: none"
                : "Account: " + EnrolledUser.g_domain + "\\" + EnrolledUser.g_userName
                + (EnrolledUser.g_isMicrosoftAccount ? " (" + EnrolledUser.g_liveId + ")" : "");
        }

        private void ShowDragCount()
        {
            DragCountText.Text = "Drags recorded: " + StartIndices.Count;
        }

        private void TakeAccount(bool accepted)
        {
            // The user info is cleared before ShowAccount runs, so the label shows the cleared
            // state rather than the rejected entry.
            if (!accepted)
            {
                EnrolledUser.clearUserInfo();
                MessageBox.Show("The account was not accepted.");
            }
            ShowAccount();
        }

        private void OnUseUserNameClick(object sender, RoutedEventArgs e)
        {
            TakeAccount(EnrolledUser.setUserInfo(UserNameBox.Text, DomainBox.Text, PasswordField.Password));
        }

        private void OnUseMicrosoftAccountClick(object sender, RoutedEventArgs e)
        {
            TakeAccount(EnrolledUser.setUserInfo(LiveIdBox.Text, PasswordField.Password));
        }

        private void OnTileMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                Border tile = (Border)sender;
                // DoDragDrop does not return until the drag ends, and the payload carries the
                // source tile's tag.
                DragDrop.DoDragDrop(tile, new DragDropEventArgs(tile.Tag), DragDropEffects.Move);
            }
        }

        private void OnTileDrop(object sender, DragEventArgs e)
        {
            // A drop whose data holds no DragDropEventArgs gives null here and is ignored by the
            // check below.
            DragDropEventArgs drag = e.Data.GetData(typeof(DragDropEventArgs)) as DragDropEventArgs;
            Border tile = (Border)sender;
            // A drag counts only from one tile onto another.
            if (drag == null || Equals(drag.Content, tile.Tag))
            {
                return;
            }
            StartIndices.Add((string)drag.Content);
            EndIndices.Add((string)tile.Tag);
            ShowDragCount();
        }

        private void OnEnrollClick(object sender, RoutedEventArgs e)
        {
            // The drag count goes with array copies of both lists, so clearing the lists
            // afterwards leaves the passed arrays intact.
            EnrolledUser.AddUserInfo(ThemeBox.Text, StartIndices.Count, StartIndices.ToArray(), EndIndices.ToArray());
            StartIndices.Clear();
            EndIndices.Clear();
            ShowDragCount();
        }
    }
}
