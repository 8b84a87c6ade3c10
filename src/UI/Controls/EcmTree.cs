/*
 * A tree control that lists each email campaign manager root and, below it, the message items
 * found in its folders. The tree is built once per control instance, on a load that is not a
 * client event. FillTree adds the roots, and AddMessages recurses from each root child that has a
 * specific folder template. IsAllowedItem decides at every level whether an item and its subtree
 * appear.
 */
using System;
using System.Linq;
using Sitecore.Analytics;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.EmailCampaign.Model.Message;
using Sitecore.Modules.EmailCampaign;
using Sitecore.Modules.EmailCampaign.Messages;
using Sitecore.Web.UI.HtmlControls;

namespace Sitecore.WFFM.Exm.UI.Controls
{
    internal class EcmTree : Treeview
    {
        /// <summary>
        /// Entries are compared against the braced, upper-case string form of an item's TemplateID.
        /// </summary>
        private readonly string[] _allowedTemplates = new[]
        {"{D8AD4B81-9269-4868-949F-37D1C28687E5}", TemplateIDs.Folder.ToString(), "{69474581-3668-4FED-B0F0-0B88C2532CAE}"};

        private bool _isInitialized;

        public string LeafTemplate { get; set; }

        internal void InitTree()
        {
            // The flag stops a second call from adding a duplicate root and subtree to Controls.
            if (_isInitialized)
            {
                return;
            }

            FillTree();
            _isInitialized = true;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Client events skip the build, so the tree is only filled on the first load.
            if (!Context.ClientPage.IsEvent)
            {
                InitTree();
            }
        }

        /// <summary>
        /// Adding a child marks the parent expandable, and the new node starts non-expandable. The
        /// short ID becomes the control ID, while the full item ID is kept in
        /// ServerProperties["ID"].
        /// </summary>
        protected TreeNode AddNode(TreeNode parent, Item source)
        {
            var result = new TreeNode();
            parent.Controls.Add(result);

            parent.Expandable = true;
            result.ID = source.ID.ToShortID().ToString();
            result.Header = source.DisplayName;
            result.Icon = source.Appearance.Icon;
            result.ServerProperties["ID"] = source.ID.ToString();

            result.Expandable = false;
            return result;
        }

        protected void FillTree()
        {
            var rootnode = new TreeNode();
            Controls.Add(rootnode);
            rootnode.ID = GetUniqueID("T");
            rootnode.Header = "sitecore";
            rootnode.Icon = "Applications/32x32/Document.png";
            rootnode.Expandable = true;
            rootnode.Expanded = true;
            // The synthetic root shows only its children, so the manager roots appear at the top
            // level.
            rootnode.ChildrenOnly = true;

            var rootItems = EcmClientApiWrapper.Instance.GetAllManagerRoots();
            foreach (var ecmRootItem in rootItems)
            {
                var ecmRootTreeNode = AddNode(rootnode, ecmRootItem.InnerItem);
                ecmRootTreeNode.Expanded = true;
                foreach (Item folderItem in ecmRootItem.InnerItem.Children)
                {
                    // Only root children of this exact template are walked, and all other children
                    // are ignored.
                    if (folderItem.TemplateID.ToString().Equals("{D8AD4B81-9269-4868-949F-37D1C28687E5}"))
                    {
                        AddMessages(ecmRootTreeNode, folderItem);
                    }
                }
            }
        }

        private void AddMessages(TreeNode parent, Item source)
        {
            // A rejected item is left out together with its whole subtree.
            if (!IsAllowedItem(source))
            {
                return;
            }

            var currentNode = AddNode(parent, source);
            foreach (Item child in source.Children)
            {
                if (IsAllowedItem(child))
                {
                    AddMessages(currentNode, child);
                }
            }
        }

        private bool IsAllowedItem(Item item)
        {
            // An item is accepted if its template directly lists this base template, if its own
            // template is in the allowed list, or if the client API returns an active triggered
            // message for its ID.
            var isEcmMessage = item.Template.BaseTemplates.Any(
                template => "{3F12D78C-B7B7-4157-98FC-DA3322EE1A5B}".Equals(template.ID.ToString()));

            if (isEcmMessage || _allowedTemplates.Any(allowedTemplate => allowedTemplate.Equals(item.TemplateID.ToString())))
            {
                return true;
            }

            var message = EcmClientApiWrapper.Instance.GetMessage(item.ID.ToString());
            return message != null
                   && message.MessageType == MessageType.Triggered
                   && message.State == MessageState.Active;
        }
    }
}
