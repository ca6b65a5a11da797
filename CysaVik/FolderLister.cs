/*
 * Fills a Windows Forms TreeView with Outlook folders on demand. The constructor starts or
 * attaches to Outlook and takes its MAPI namespace; when Redemption is enabled, it also wraps the
 * same MAPI session in an RDOSession. If Outlook could not be created, both public methods return
 * without doing anything. FillList adds one root node per store, labelled with the full folder
 * path. AddChildNodes later fills a node's children, labelled by name, after rebuilding the node's
 * path from the tree. Folders with subfolders get one blank child node as an expand marker, and a
 * failure in the RDO listing falls back to the Outlook object model.
 */
using Microsoft.Office.Interop.Outlook;
using Redemption;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Application = Microsoft.Office.Interop.Outlook.Application;
using Exception = System.Exception;

namespace CysaVik
{
    /// <summary>Used for listing the folders in the treeview for Profile GUI and Rules GUI.</summary>
    public class FolderLister
    {
        /// <summary>
        /// Path labels root nodes with the full folder path and Name labels child nodes with the
        /// folder name; AddChildNodes relies on this when it rebuilds a path from node texts.
        /// </summary>
        enum FolderProperties {Name, Path};

        private Application _outlookApplication;
        private NameSpace _outlookNameSpace;
        private RDOSession _session;

        /// <summary>
        /// Creates a new object, initializes the outlook application instance and creates the RDO session.
        /// </summary>
        public FolderLister()
        {
            try
            {
                // Both branches create a new Application. The code waits 3 seconds after creating
                // it only when UseOwnOutlookInstance is set or when the first attempt failed.
                if (Options.Instance.Outlook.UseOwnOutlookInstance)
                {
                    _outlookApplication =
                        new Application();
                    Thread.Sleep(3000);
                }
                else
                {
                    try
                    {
                        _outlookApplication = new Application();
                    }
                    catch (Exception ex)
                    {
                        // This one HResult value is not logged; any other failure is logged before
                        // the second attempt.
                        if (ex.HResult != -2147221021)
                            ErrorLog.Instance.Add(new ErrorLogItem(ex, ""));

                        _outlookApplication =
                            new Application();
                        Thread.Sleep(3000);
                    }
                }
            }
            catch (Exception ex)
            {
                // If the second attempt also fails, _outlookApplication stays null and the later
                // methods do nothing.
                if (ex.HResult != -2147221021)
                    ErrorLog.Instance.Add(new ErrorLogItem(ex, ""));
            }

            if (_outlookApplication == null)
                return;

            _outlookNameSpace = _outlookApplication.GetNamespace("MAPI");

            if (Options.Instance.Outlook.UseRedemption)
            {
                try
                {
                    _session = RedemptionLoader.new_RDOSession();
                    // The RDO session takes over Outlook's already logged-on MAPI session instead
                    // of logging on by itself. If this fails, _session is null and the Outlook
                    // path is used.
                    _session.MAPIOBJECT = _outlookApplication.Session.MAPIOBJECT;
                }
                catch (Exception ex)
                {
                    ErrorLog.Instance.Add(new ErrorLogItem(ex, ""));
                    _session = null;
                }
            }
        }

        /// <summary>
        /// Adds all root nodes to the specified TreeView.
        /// </summary>
        /// <param name="tv">The specified TreeView.</param>
        public void FillList(TreeView tv)
        {
            if (_outlookApplication == null)
                return;

            // Redemption is used only when the option is on and the session was created.
            if (Options.Instance.Outlook.UseRedemption && _session != null)
            {
                // Root Folders for RDO
                AddRootNodesRDO(tv);
            }
            else
            {
                // Root Folders for Outlook
                AddRootNodesO(tv);
            }
            OutlookHelper.Collect();
        }

        /// <summary>
        /// Adds the child nodes for a specified node.
        /// </summary>
        /// <param name="node">Specified node.</param>
        public void AddChildNodes(TreeNode node)
        {
            if (_outlookApplication == null)
                return;

            if (Options.Instance.Outlook.UseRedemption  && _session != null)
            {
                AddChildNodesRDO(node);
            }
            else
            {
                AddChildNodesO(node);
            }
            OutlookHelper.Collect();
        }

        /// <summary>
        /// Adds all root nodes to the specified TreeView by using Outlook.
        /// </summary>
        /// <param name="tv">The specified TreeView.</param>
        private void AddRootNodesO(TreeView tv)
        {
            // Outlook collections are 1-based, hence the loop from 1 to Count. Each root is added
            // under its own try, so one failing store does not stop the others.
            var folders = _outlookApplication.Session.Folders;
            for (var i = 1; i <= folders.Count; i++)
            {
                try
                {
                    AddFolderNodeO(folders, i, tv.Nodes, FolderProperties.Path);
                    OutlookHelper.Collect();
                }
                catch (Exception ex)
                {
                    ErrorLog.Instance.Add(new ErrorLogItem(ex, ""));
                }
            }

        }

        /// <summary>
        /// Adds the child nodes for a specified node by using Outlook.
        /// </summary>
        /// <param name="node">The specified node.</param>
        private void AddChildNodesO(TreeNode node)
        {
            // get sequence of parents s.th. the next parentFolder can be attained
            var nodeFolderStack = new System.Collections.Generic.Stack<string>();

            // Pushes labels from the clicked node up to the root, so popping yields the root
            // first. The root label, already a full FolderPath, starts the path as is. Each lower
            // label is passed through SubFolderHelper.ReplaceSlashesWithEntities and appended
            // after a backslash.
            nodeFolderStack.Push(node.Text);
            var theNode = node.Parent;
            while (theNode != null)
            {
                nodeFolderStack.Push(theNode.Text);
                theNode = theNode.Parent;
            }

            var folderPath = nodeFolderStack.Pop();
            while (nodeFolderStack.Any())
            {
                folderPath += @"\" + SubFolderHelper.ReplaceSlashesWithEntities(nodeFolderStack.Pop());
            }

            // get parent folder
            var parentFolder = OutlookHelper.GetFolderFromPath(_outlookNameSpace, folderPath, false);
            // An unresolvable path returns without adding children.
            if (parentFolder == null)
                return;

            // get children of parent folder and add them to the tree
            var folderCollection = parentFolder.Folders;
            for (var i = 1; i <= folderCollection.Count; i++)
            {
                try
                {
                    AddFolderNodeO(folderCollection, i, node.Nodes, FolderProperties.Name);
                    // CollectWhen gets true at the 20th, 40th, 60th child and so on, and false
                    // otherwise.
                    OutlookHelper.CollectWhen(i % 20 == 0);
                }
                catch (Exception ex)
                {
                    ErrorLog.Instance.Add(new ErrorLogItem(ex, ""));
                }
            }
        }

        /// <summary>
        /// Skips entries that are not a Folder. The label is FolderPath or Name depending on
        /// property. Errors are logged and only that entry is skipped.
        /// </summary>
        private static void AddFolderNodeO(Folders folders, int index, TreeNodeCollection parentNode, FolderProperties property)
        {
            try
            {
                // get folder and add to tree
                if (folders[index] is Folder folder)
                {
                    var node = parentNode.Add(property == FolderProperties.Path ? folder.FolderPath : folder.Name);
                    if (folder.Folders.Count > 0)
                        node.Nodes.Add("");
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex, ""));
            }
        }

        /// <summary>
        /// Adds all root nodes to the specified TreeView by using RDO.
        /// </summary>
        /// <param name="tv">The specified TreeView.</param>
        private void AddRootNodesRDO(TreeView tv)
        {
            try
            {
                // RDO roots come from the stores; each store's IPM root folder becomes a root
                // node.
                var stores = _session.Stores;
                for (var i = 1; i <= stores.Count; i++)
                {
                    try
                    {
                        AddFolderNodeRDO(stores, i, tv.Nodes, FolderProperties.Path);
                        OutlookHelper.Collect();
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.Instance.Add(new ErrorLogItem(ex, ""));
                    }
                }
            }
            catch(Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex, ""));
                // A failure in reading or counting the stores falls back to the Outlook root
                // listing.
                AddRootNodesO(tv);
            }

        }

        /// <summary>
        /// Adds the child nodes for a specified node by using RDO.
        /// </summary>
        /// <param name="node">The specified node.</param>
        private void AddChildNodesRDO(TreeNode node)
        {
            try
            {
                var stores = _session.Stores;

                // get sequence of parents s.th. the next parentFolder can be attained
                var nodeFolderStack = new System.Collections.Generic.Stack<string>();

                nodeFolderStack.Push(node.Text);
                var theNode = node.Parent;
                while (theNode != null)
                {
                    nodeFolderStack.Push(theNode.Text);
                    theNode = theNode.Parent;
                }

                var folderPath = nodeFolderStack.Pop();
                while (nodeFolderStack.Any())
                {
                    folderPath += @"\" + SubFolderHelper.ReplaceSlashesWithEntities(nodeFolderStack.Pop());
                }

                // get parent folder
                var parentFolder = _session.GetFolderFromPath(folderPath);
                if (parentFolder == null)
                    return;

                // get children of parent folder and add them to the tree
                var folderCollection = parentFolder.Folders;
                for (var i = 1; i <= folderCollection.Count; i++)
                {
                    try
                    {
                        AddFolderNodeRDO(folderCollection, i, node.Nodes, FolderProperties.Name);
                        OutlookHelper.CollectWhen(i % 20 == 0);
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.Instance.Add(new ErrorLogItem(ex, ""));
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex, ""));
                // Any failure outside the per-child try falls back to the Outlook child listing
                // for the same node.
                AddChildNodesO(node);
            }
        }

        /// <summary>
        /// Store overload, called by AddRootNodesRDO with Path. Path requires the IPM root folder
        /// to be an RDOFolder2 to read its FolderPath; Name uses the root folder's Name.
        /// </summary>
        private void AddFolderNodeRDO(RDOStores stores, int index, TreeNodeCollection parentNode, FolderProperties property)
        {
            try
            {
                if (property == FolderProperties.Path)
                {
                    if (stores[index].IPMRootFolder is RDOFolder2 folder)
                    {
                        var node = parentNode.Add(folder.FolderPath);
                        if (folder.Folders.Count > 0)
                            node.Nodes.Add("");
                    }
                }
                else if (property == FolderProperties.Name)
                {
                    // get folder and add to tree
                    var folder = stores[index].IPMRootFolder;
                    if (folder != null)
                    {
                        var node = parentNode.Add(folder.Name);
                        if (folder.Folders.Count > 0)
                            node.Nodes.Add("");
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex, ""));
            }
        }

        /// <summary>
        /// Folder overload, called by AddChildNodesRDO with Name, which takes each folder's Name.
        /// The Path branch needs an RDOFolder2 to read FolderPath.
        /// </summary>
        private void AddFolderNodeRDO(RDOFolders folders, int index, TreeNodeCollection parentNode, FolderProperties property)
        {
            try
            {
                if (property == FolderProperties.Path)
                {
                    if (folders[index] is RDOFolder2 folder)
                    {
                        var node = parentNode.Add(folder.FolderPath);
                        if (folder.Folders.Count > 0)
                            node.Nodes.Add("");
                    }
                }
                else if (property == FolderProperties.Name)
                {
                    // get folder and add to tree
                    var folder = folders[index];
                    if (folder != null)
                    {
                        var node = parentNode.Add(folder.Name);
                        if (folder.Folders.Count > 0)
                            node.Nodes.Add("");
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex, ""));
            }
        }
    }
}
