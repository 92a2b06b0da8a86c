/*
 * Edits which other branches get synced and, when running as branch 10 on terminal 0, which
 * branches' prices get synced. The constructor reads UserSettings.Instance, builds one
 * DatabaseView per branch other than the current one with IsChecked taken from the stored id
 * lists, and binds those lists to the two tree views through shared check-state delegates. Each
 * master checkbox enables or disables its tree's panel. saveButton_Click writes the checked ids
 * back, saves three named settings and reports whether a re-sync was accepted through the public
 * DoReSync field.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using AutoSync.Entities;
using AutoSync.Repositories;
using BrightIdeasSoftware;

namespace AutoSync.Views
{
    public partial class SyncSettingsForm : Form
    {
        /// <summary>
        /// Becomes true only when the saved branch-price list differs from the stored one and the
        /// user answers Yes to the prompt; otherwise it stays false.
        /// </summary>
        public bool DoReSync;
        List<DatabaseView> BranchToSyncDbView;
        List<DatabaseView> BranchPriceToSyncDbView;
        /// <summary>
        /// SyncMode as loaded when the form opened; saveButton_Click puts it back into the
        /// in-memory settings right after saving.
        /// </summary>
        private SyncMode initialSyncMode;

        public SyncSettingsForm()
        {
            InitializeComponent();
            //remove branch prices tab if the program is executed in other than main branch
            if (UserSettings.Instance.BranchId != 10 || UserSettings.Instance.TerminalNumber != 0)
            {
                // With the tab removed, the price list is still built and BranchPricesToSync is
                // still rewritten on save from the hidden tree's check marks.
                SyncSettingsTabControl.Controls.Remove(branchPricesToSynceTabPage);
            }

            // An empty stored list leaves the checkbox unchecked and the tree disabled; in the
            // else branch, setting Checked fires the handler wired in InitializeComponent, which
            // sets the panel's Enabled to true.
            if (UserSettings.Instance.BranchesToSync.Count() == 0)
            {
                branchesToSyncPanel.Enabled = false;
            }
            else
            {
                branchesToSyncCheckBox.Checked = true;
            }
            
            
            if (UserSettings.Instance.BranchPricesToSync.Count() == 0)
            {
                branchPricesToSyncPanel.Enabled = false;
            }
            else
            {
                BranchPricesToSyncCheckBox.Checked = true;
            }
            

            // Both trees share these delegates, so a row's check mark reads and writes the bound
            // object's IsChecked rather than state kept inside the list view.
            branchesToSyncTreeListView.BooleanCheckStateGetter = _checkStateGetter;
            branchesToSyncTreeListView.BooleanCheckStatePutter = _checkStateSetter;

            branchPricesToSyncTreeListView.BooleanCheckStateGetter = _checkStateGetter;
            branchPricesToSyncTreeListView.BooleanCheckStatePutter = _checkStateSetter;

            //database sync
            BranchToSyncDbView = BranchRepository.GetAll().Where(x => x.Wid != UserSettings.Instance.BranchId).Select(x => new DatabaseView(x)
                {
                    IsChecked = UserSettings.Instance.BranchesToSync.Contains(x.Wid),
                    
                }).ToList();
                       
            //branch prices to sync
            BranchPriceToSyncDbView = BranchRepository.GetAll().Where(x => x.Wid != UserSettings.Instance.BranchId).Select(x => new DatabaseView(x)
            {
                IsChecked = UserSettings.Instance.BranchPricesToSync.Contains(x.Wid),

            }).ToList();
            
            branchesToSyncTreeListView.SetObjects(BranchToSyncDbView);
            branchPricesToSyncTreeListView.SetObjects(BranchPriceToSyncDbView);

            // The DataSource is the enum's value array, so SelectedValue in saveButton_Click is
            // the SyncMode itself and can be cast directly.
            syncModeComboBox.DataSource = Enum.GetValues(typeof(SyncMode));
            syncModeComboBox.SelectedItem = UserSettings.Instance.SyncMode;

            initialSyncMode = UserSettings.Instance.SyncMode;
        }

        private void branchesToSyncCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            branchesToSyncPanel.Enabled = branchesToSyncCheckBox.Checked;
        }

        private void saveButton_Click(object sender, EventArgs e)
        {
            // The comparison must run before BranchPricesToSync is overwritten below.
            // SequenceEqual is order-sensitive: stored {3,5} against checked {3,5} is no change,
            // but stored {5,3} against {3,5} counts as one.
            bool doReSync = false;
            UserSettings.Instance.SyncMode = (SyncMode)syncModeComboBox.SelectedValue;
            // An unchecked master checkbox saves an empty array whatever the tree shows; otherwise
            // ids follow the repository's order.
            UserSettings.Instance.BranchesToSync = branchesToSyncCheckBox.Checked
                                                      ? BranchToSyncDbView.Where(x => x.IsChecked).Select(x => x.Database.Wid).ToArray()
                                                      : new int[0];

                     
            //compare wids of branchprices before and after its saved. if there is a change resync prompt is displayed to set resync to table
            doReSync =
                !UserSettings.Instance.BranchPricesToSync.SequenceEqual(
                (BranchPricesToSyncCheckBox.Checked ? BranchPriceToSyncDbView.Where(x => x.IsChecked).Select(x => x.Database.Wid).ToArray() : new int[0]));

            //set the wids of each selected branch
            UserSettings.Instance.BranchPricesToSync = BranchPricesToSyncCheckBox.Checked
                                                ? BranchPriceToSyncDbView.Where(x => x.IsChecked).Select(x => x.Database.Wid).ToArray()
                                                : new int[0];

            // Only the three named settings are passed to Save.
            UserSettings.Instance.Save(new[] { "SyncMode", "BranchesToSync", "BranchPricesToSync" });

            UserSettings.Instance.SyncMode = initialSyncMode;

            // Answering No leaves DoReSync false, but the new price list has already been saved.
            if (doReSync && MessageBox.Show("Changes done would need to Re-sync products to all branches. Do you wish to continue re-syncing?", 
                "Manual Re-Sync", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                DoReSync = true;
            }

            Close();
        }

        /// <summary>
        /// Objects that are not ICheckable always read as unchecked.
        /// </summary>
        private bool _checkStateGetter(Object x)
        {
            return x is ICheckable && (x as ICheckable).IsChecked;
        }

        /// <summary>
        /// An ICheckable is set itself, and an IList has each ICheckable item set too; an object
        /// that is both gets both. Returning value tells the view to show the requested state.
        /// </summary>
        private bool _checkStateSetter(Object x, bool value)
        {

            if (x is ICheckable)
                (x as ICheckable).IsChecked = value;
            if (x is System.Collections.IList)
                foreach (Object e in (System.Collections.IList)x)
                    if (e is ICheckable)
                        (e as ICheckable).IsChecked = value;
            return value;
        }

        private void BranchPricesToSyncCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            branchPricesToSyncPanel.Enabled = BranchPricesToSyncCheckBox.Checked;   
        }

    }
}
