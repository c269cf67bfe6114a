/*
 * Loads all group names from GroupService once, at construction. The user can narrow the list by
 * typing, and the chosen name is returned through SelectedGroupName.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Cloud_Gateway_Assistant.ActiveDirectory;

namespace Cloud_Gateway_Assistant.Views.Setup
{
    public partial class GroupSelectionWindow : Window
    {
        public string SelectedGroupName { get; private set; }
        private List<string> _allGroups;

        public GroupSelectionWindow()
        {
            InitializeComponent();

            GroupService groupService = new GroupService();
            _allGroups = groupService.GetAllGroups();

            lstGroups.ItemsSource = _allGroups;
        }

        private void txtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Both the search text and each group name are lowercased, which makes the match
            // case-insensitive. An empty search matches every group because Contains("") is true.
            string searchText = txtSearch.Text.ToLower();
            List<string> filtered = _allGroups
                .Where(g => g.ToLower().Contains(searchText))
                .ToList();

            lstGroups.ItemsSource = filtered;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // With no item selected this is null while DialogResult is still true, so callers see
            // a confirmed dialog without a group.
            SelectedGroupName = lstGroups.SelectedItem as string;
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
