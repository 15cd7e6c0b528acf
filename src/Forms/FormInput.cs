/*
 * Lets the user pick a hierarchy root and choose whether to include values, after fetching the
 * roots through the shared job wrapper. The constructor subscribes to the wrapper's Completed
 * event, Load starts the job, and the Completed handler fills the list and enables the controls.
 * OK or a double-click on an item goes through AcceptSelectedRoot. That method stores the chosen
 * root's code in PalletCode and sets DialogResult to OK, which closes the modal form. The caller
 * reads PalletCode and IncludeValues after an OK result.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ElveRel.Code.Common_Layer;
using ElveRel.Code.UI_Layer;
using ElveRel.Code.WebService_Layer;

namespace ElveRel.Forms
{
    public partial class FormInput : Form
    {
        #region === Fields ===

        private readonly CurrentTaskType _currentTaskType;
        private readonly BaseArgs _args;
        private readonly JobWrapper _jobWrapper;

        #endregion

        #region === Properties ===

        /// <summary>
        /// Set only by AcceptSelectedRoot, so it stays null when the dialog is cancelled.
        /// </summary>
        public string PalletCode { get; private set; }

        /// <summary>
        /// Reads the check box live, so it is never null despite the nullable type and reflects the
        /// box at the moment it is read.
        /// </summary>
        public bool? IncludeValues => chkIncludeValues.Checked;

        #endregion

        #region === Constructors ===

        public FormInput(CurrentTaskType currentTaskType, BaseArgs args, JobWrapper jobWrapper)
        {
            InitializeComponent();

            _currentTaskType = currentTaskType;
            _args = args;
            // Only HierarchyExport gets the hierarchy title; every other task type shows the codes
            // title.
            Text = (currentTaskType == CurrentTaskType.HierarchyExport) ? "Hierarchy download" : "Codes download";

            // Paired with the unsubscribe in Dispose, so a disposed form gets no job callbacks.
            _jobWrapper = jobWrapper;
            _jobWrapper.Completed += jobWrapper_OnCompleted;
        }

        #endregion

        #region === Event handlers & Overrides ===

        private void FormInput_Load(object sender, EventArgs e)
        {
            try
            {
                // The roots arrive later through Completed. If starting fails, the error is logged
                // and the list stays disabled under its loading caption, leaving Cancel as the way
                // out.
                _jobWrapper.StartUpload(_currentTaskType, _args);
            }
            catch (Exception ex)
            {
                Logger.CurrentLogger.WriteError(ex, true);
            }
        }

        /// <summary>
        /// The wrapper is shared, so results of other jobs are ignored.
        /// </summary>
        private void jobWrapper_OnCompleted(CurrentTaskType currentTaskType, BaseResult result)
        {
            try
            {
                var rootsResult = result as HierarchyRootsResult;
                if (rootsResult == null)
                {
                    return;
                }

                // This runs before the outcome is checked, so a failed or aborted fetch still
                // unlocks the form. Pressing OK on the empty list then only shows the selection
                // prompt.
                lblRoots.Text = "&Hierarchy roots:";
                lvRoots.Enabled = true;
                btnOk.Enabled = true;

                if (rootsResult.Succeeded)
                {
                    // A missing level anywhere in the reply yields an empty list instead of an
                    // exception.
                    List<Root> roots = rootsResult.Data?.Roots?.Root ?? new List<Root>();
                    foreach (Root root in roots)
                    {
                        if (root != null)
                        {
                            // The Root is kept in Tag so AcceptSelectedRoot can read its code
                            // back. Null entries are skipped, so every item's tag holds a root.
                            lvRoots.Items.Add(new ListViewItem(new[] { root.Codice, root.Nome, root.Descrizione }) { Tag = root });
                        }
                    }
                    lvRoots.Focus();
                }
                else if (!rootsResult.Aborted)
                {
                    // An aborted job ends silently; only other failures show an error.
                    UIHelper.ShowErrorMessage("Failed to read the hierarchy roots");
                }
            }
            catch (Exception ex)
            {
                Logger.CurrentLogger.WriteError(ex, true);
            }
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            try
            {
                AcceptSelectedRoot();
            }
            catch (Exception ex)
            {
                Logger.CurrentLogger.WriteError(ex, true);
            }
        }

        private void lvRoots_DoubleClick(object sender, EventArgs e)
        {
            try
            {
                // A double-click beside the items selects nothing and is not meant as OK.
                if (lvRoots.SelectedItems.Count > 0)
                {
                    AcceptSelectedRoot();
                }
            }
            catch (Exception ex)
            {
                Logger.CurrentLogger.WriteError(ex, true);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _jobWrapper.Completed -= jobWrapper_OnCompleted;
            }

            base.Dispose(disposing);
        }

        #endregion

        #region === Private Methods ===

        private void AcceptSelectedRoot()
        {
            if (lvRoots.SelectedItems.Count == 0)
            {
                UIHelper.ShowInformationMessage("Please select a hierarchy root");
                // The OK button has no DialogResult of its own. Resetting to None keeps the dialog
                // open so the user can still choose.
                DialogResult = DialogResult.None;
                return;
            }

            PalletCode = ((Root)lvRoots.SelectedItems[0].Tag).Codice;
            // Setting a result on a modal form closes it.
            DialogResult = DialogResult.OK;
        }

        #endregion
    }
}
