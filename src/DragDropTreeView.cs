using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace Man.Windows.Forms
{
	/// <summary>
	/// ドラッグ アンド ドロップ機能拡張されたTreeViewクラスです。
	/// </summary>
	[ToolboxBitmap(typeof(DragDropTreeView), "DragDropTreeView.ico")]
	public sealed class DragDropTreeView : TreeView
	{
		/// <summary>
		/// このコンポーネントで使用するコンテナです。
		/// </summary>
		System.ComponentModel.IContainer components;
		/// <summary>
		/// DragDropTreeView.AfterDragDrop イベントのデリゲートを格納します。
		/// </summary>
		private DragDropTreeViewAfterDragDropEventHandler mAfterDragDropHandler;
		/// <summary>
		/// ドラッグ アンド ドロップのスタイルを格納します。
		/// </summary>
		private DragDropTreeViewDragDropStyle mDragDropStyle;
		/// <summary>
		/// ドラッグ アンド ドロップ先を格納します。
		/// </summary>
		private DragDropTreeViewDragDropTargets mDragDropTarget;
		/// <summary>
		/// TreeNode のドラッグ アンド ドロップのエフェクトを格納します。
		/// </summary>
		private DragDropEffects dropEffect;
		/// <summary>
		/// ドラッグ アンド ドロップで TreeNode を TreeView に挿入する際に TreeView.SelectedNode 
		/// プロパティの値を変更済か否か判断するのに使用するこのクラスのフィールドです。
		/// </summary>
		private bool IsSelectedNodeChanged;
		/// <summary>
		/// ドラッグ アンド ドロップで TreeNode を TreeView に挿入する際に TreeView.SelectedNode 
		/// プロパティの設定に使用されるオブジェクトを格納するこのクラスのフィールドです。
		/// </summary>
		private TreeNode InsertedTreeNode;
		/// <summary>
		/// ドラッグ アンド ドロップ先の TreeNode または TreeView を格納するこのクラスのフィールドです。
		/// </summary>
		private object mDropTarget;

		/// <summary>
		/// 新しいインスタンスを初期化します。
		/// </summary>
		public DragDropTreeView() : base()
		{
			InitializeComponent();

			// AllowDrop must be true for the control to receive DragOver and DragDrop for its own
			// items.
			AllowDrop = true;

			ItemDrag +=	new ItemDragEventHandler(this.DragDropTreeView_ItemDrag);
			DragOver +=	new DragEventHandler(this.DragDropTreeView_DragOver);
			DragDrop +=	new DragEventHandler(this.DragDropTreeView_DragDrop);

			// Style None disables dragging until DragDropStyle is set. The default target, Both,
			// accepts drops onto nodes and onto empty space.
			mDragDropStyle = DragDropTreeViewDragDropStyle.None;
			mDragDropTarget = DragDropTreeViewDragDropTargets.Both;
			dropEffect = DragDropEffects.None;
		}

		#region Dispose
		/// <summary>
		/// このコンポーネントが使用中のすべてのリソースをクリーンアップします。
		/// </summary>
		/// <param name="disposing">
		/// マネージ リソースを破棄する場合は true を、アンマネージ リソースだけを解放する場合は false を指定します。
		/// </param>
		protected override void Dispose(bool disposing)
		{
			// Only the designer container is disposed here. The node objects belong to the base
			// TreeView.
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose( disposing );
		}
		#endregion

		/// <summary>
		/// コンポーネントを初期化します。
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}

		#region イベント
		/// <summary>
		/// ドラッグ アンド ドロップ操作が完了した後に発生します。
		/// </summary>
		[Category("Behavior"), Browsable(true), Description("ドラッグ アンド ドロップ操作が完了した後に発生します。")]
		public event DragDropTreeViewAfterDragDropEventHandler AfterDragDrop {
			// The explicit accessors keep every handler in one delegate field, which
			// OnAfterDragDrop invokes.
			add {mAfterDragDropHandler = (DragDropTreeViewAfterDragDropEventHandler)System.Delegate.Combine(mAfterDragDropHandler, value);}
			remove {mAfterDragDropHandler = (DragDropTreeViewAfterDragDropEventHandler)System.Delegate.Remove(mAfterDragDropHandler, value);}
		}
		private void DragDropTreeView_ItemDrag(object sender, ItemDragEventArgs e)
		{
			DD_ItemDrag(sender, e);
		}
		private void DD_ItemDrag(object sender, ItemDragEventArgs e)
		{
			try {
				if(DragDropTreeViewDragDropStyle.None == mDragDropStyle) {return;}
				TreeView treeView = (TreeView)sender;
				treeView.SelectedNode = (TreeNode)e.Item;
				treeView.Focus();
				DragDropEffects dd;
				// DoDragDrop blocks until the drop ends, and DragOver and DragDrop run on this
				// thread in the meantime. The fields set by the DragDrop handler are therefore
				// ready when this call returns.
				dd = treeView.DoDragDrop(e.Item, DragDropEffects.All);
				if(DragDropEffects.Move == dd) {
					// The drop inserted a clone, so a Move must take the dragged original out of
					// the tree once the drop has finished.
					((TreeNode)e.Item).Remove();
				}
				// Copy and Move are the effects DragOver can grant here. A refused or cancelled
				// drag returns None and raises no event.
				if(DragDropEffects.Move == dd || DragDropEffects.Copy == dd) {
					DragDropTreeViewAfterDragDropEventArgs ea = new DragDropTreeViewAfterDragDropEventArgs();
					ea.mTarget = mDropTarget;
					ea.mDragDropNode = InsertedTreeNode;
					OnAfterDragDrop(ea);
				}
			} finally {
				// Per-drag state is cleared even if a handler throws, so the next drag never
				// reports a stale target or node.
				dropEffect = DragDropEffects.None;
				mDropTarget = null;
				InsertedTreeNode = null;
			}
		}

		private void DragDropTreeView_DragOver(object sender, DragEventArgs e)
		{
			DD_DragOver(sender, e);
		}
		private void DD_DragOver(object sender, DragEventArgs e)
		{
			if(DragDropTreeViewDragDropStyle.None == mDragDropStyle) {return;}

			// Only TreeNode data is accepted. Anything else, including data dragged in from other
			// programs, gets no effect.
			if(e.Data.GetDataPresent(typeof(TreeNode))) {
				// マウスポインタの下のTreeNodeを取得できる場合
				if(DragDropTreeViewDragDropStyle.MoveCopy == mDragDropStyle) {
					// Bit 8 of KeyState is the Ctrl key, so holding Ctrl turns the drag into a
					// copy when the source allows Copy.
					if((e.KeyState & 8) == 8 &&
						(e.AllowedEffect & DragDropEffects.Copy) == DragDropEffects.Copy) {
						e.Effect = DragDropEffects.Copy;
					}else
						if((e.AllowedEffect & DragDropEffects.Move) == DragDropEffects.Move) {
						e.Effect = DragDropEffects.Move;
					} else {
						e.Effect = DragDropEffects.None;
					}
				} else {
					if((e.AllowedEffect & DragDropEffects.Move) == DragDropEffects.Move) {
						e.Effect = DragDropEffects.Move;
					} else {
						e.Effect = DragDropEffects.None;
					}
				}
			} else {
				e.Effect = DragDropEffects.None;
			}
			// This records the last effect granted during the drag. It is reset to None when the
			// drag ends.
			dropEffect = e.Effect;
			if(e.Effect != DragDropEffects.None) {
				TreeView treeView = (TreeView)sender;
				// ドロップしている(移動中の)TreeNodeを取得
				TreeNode dropNode = (TreeNode)e.Data.GetData(typeof(TreeNode));
				// マウスポインタの下にあるTreeNodeを取得
				TreeNode bottomNode = treeView.GetNodeAt(treeView.PointToClient(new Point(e.X, e.Y)));
				// This scrolls the view while dragging. Over the top visible node the previous
				// node is revealed; elsewhere the next one is, so the tree scrolls toward the
				// pointer.
				if(bottomNode != null) {
					TreeNode topNode = treeView.TopNode;
					if(topNode == bottomNode) {
						TreeNode preNode = bottomNode.PrevVisibleNode;
						if(preNode != null && (! preNode.IsVisible)) {preNode.EnsureVisible();}
					} else {
						TreeNode nextNode = bottomNode.NextVisibleNode;
						if(nextNode != null && (! nextNode.IsVisible)) {nextNode.EnsureVisible();}
					}
				}
				bool CanChange = false;
				switch(mDragDropTarget)	{
					case DragDropTreeViewDragDropTargets.Both:
						// Over empty space the effect computed above is kept for a node of this
						// tree, which allows a top-level drop. No node is selected in that case. A
						// node of another tree falls through to the checks below, which refuse it.
						if(bottomNode == null && dropNode.TreeView == treeView) {
							return;
						}
						// A copy leaves the original in place, so only the node itself and other
						// trees are excluded. A move also rejects its own descendants, which would
						// put the node under itself, and its current parent, where nothing would
						// change.
						if(DragDropTreeViewDragDropStyle.MoveCopy == mDragDropStyle && DragDropEffects.Copy == e.Effect){
							if(bottomNode != null && bottomNode != dropNode && IsSameTreeView(dropNode, bottomNode)) {
								CanChange = true;
							}
						} else {
							if(bottomNode != null && bottomNode != dropNode &&
								!IsSubNode(dropNode, bottomNode) &&
								IsSameTreeView(dropNode, bottomNode) &&
								!IsParentNode(bottomNode, dropNode)) {
								CanChange = true;
							}
						}
						if(CanChange) {
							// The target is selected to show where the node will land. Reselecting
							// the node that is already selected is skipped.
							if(bottomNode.IsSelected) {break;}
							treeView.SelectedNode = bottomNode;
						} else {
							e.Effect = DragDropEffects.None;
						}
						break;
					// Unlike Both, a null node under the pointer always falls through to the checks
					// below. They fail, so empty space is refused.
					case DragDropTreeViewDragDropTargets.TreeNode:
						if(DragDropTreeViewDragDropStyle.MoveCopy == mDragDropStyle && DragDropEffects.Copy == e.Effect){
							if(bottomNode != null && bottomNode != dropNode && IsSameTreeView(dropNode, bottomNode)) {
								CanChange = true;
							}
						} else {
							if(bottomNode != null && bottomNode != dropNode &&
								!IsSubNode(dropNode, bottomNode) &&
								IsSameTreeView(dropNode, bottomNode) &&
								!IsParentNode(bottomNode, dropNode)) {
								CanChange = true;
							}
						}
						if(CanChange) {
							if(bottomNode.IsSelected) {break;}
							treeView.SelectedNode = bottomNode;
						} else {
							e.Effect = DragDropEffects.None;
						}
						break;
					case DragDropTreeViewDragDropTargets.TreeView:
						// Only empty space accepts the drop in this mode, and only of a node of
						// this tree. Any node under the pointer makes the effect None.
						if(bottomNode == null && dropNode.TreeView == treeView) {
							break;
						}
						e.Effect = DragDropEffects.None;
						// TreeViewではなくTreeNodeにドロップしたら
						break;
				}
			}
		}
		private void DragDropTreeView_DragDrop(object sender, DragEventArgs e)
		{
			bool setFlag = false;
			object dTarget = null;
			TreeNode sNode = null;
			// The out values are committed to the fields only when something was inserted. A
			// refused drop leaves the fields as they were.
			DD_DragDrop(sender, e, out setFlag, out dTarget, out sNode);
			if(setFlag) {
				IsSelectedNodeChanged = setFlag;
				InsertedTreeNode = sNode;
				mDropTarget = dTarget;
			}
		}

		private void DD_DragDrop(object sender, DragEventArgs e, out bool setFlag, out object setTarget, out TreeNode setNode)
		{
			setFlag = false;
			setTarget = null;
			setNode = null;
			// With style None there is no drop handling at all, matching DragOver and ItemDrag.
			if(DragDropTreeViewDragDropStyle.None == mDragDropStyle) {return;}

			if(e.Data.GetDataPresent(typeof(TreeNode))) {
				TreeView treeView = (TreeView)sender;
				// ドロップしている(移動中の)TreeNodeを取得
				TreeNode dropNode = (TreeNode)e.Data.GetData(typeof(TreeNode));
				// マウスポインタの下にあるTreeNodeを取得
				TreeNode bottomNode = treeView.GetNodeAt(treeView.PointToClient(new Point(e.X, e.Y)));
				// ドロップ先のTreeNodeが変更できる場合
				bool CanChange = false;
				switch(mDragDropTarget)	{
					case DragDropTreeViewDragDropTargets.Both:
						// マウスポインタの下にあるTreeNodeを取得出来ない場合
						// (ドロップされたTreeNodeがTreeView直下のTreeNodeになる場合)
						if(bottomNode == null && dropNode.TreeView == treeView) {
							// The node is cloned because the dragged original is still in the
							// tree. For a Move it is removed later in the ItemDrag handler, after
							// DoDragDrop returns.
							TreeNode insertedNode = (TreeNode)dropNode.Clone();
							treeView.Nodes.Add(insertedNode);
							treeView.SelectedNode = insertedNode;
							setFlag = true;
							setTarget = treeView;
							setNode = insertedNode;
							return;
						}
						// These checks repeat those in DragOver, because the pointer position and
						// the Ctrl key can change between the last DragOver and the drop.
						if(DragDropTreeViewDragDropStyle.MoveCopy == mDragDropStyle && DragDropEffects.Copy == e.Effect){
							if(bottomNode != null && bottomNode != dropNode && IsSameTreeView(dropNode, bottomNode)) {
								CanChange = true;
							}
						} else {
							if(bottomNode != null && bottomNode != dropNode &&
								!IsSubNode(dropNode, bottomNode) &&
								IsSameTreeView(dropNode, bottomNode) &&
								!IsParentNode(bottomNode, dropNode)){
								CanChange = true;
							}
						}
						if(CanChange) {
							TreeNode insertedNode = (TreeNode)dropNode.Clone();
							bottomNode.Nodes.Add(insertedNode);
							// The target is expanded so the newly inserted child and its selection
							// are visible.
							bottomNode.Expand();
							treeView.SelectedNode = insertedNode;
							setFlag = true;
							setTarget = bottomNode;
							setNode = insertedNode;
						} else {
							e.Effect = DragDropEffects.None;
						}
						break;
					case DragDropTreeViewDragDropTargets.TreeNode:
						if(DragDropTreeViewDragDropStyle.MoveCopy == mDragDropStyle && DragDropEffects.Copy == e.Effect){
							if(bottomNode != null && bottomNode != dropNode && IsSameTreeView(dropNode, bottomNode)) {
								CanChange = true;
							}
						} else {
							if(bottomNode != null && bottomNode != dropNode &&
								!IsSubNode(dropNode, bottomNode) &&
								IsSameTreeView(dropNode, bottomNode) &&
								!IsParentNode(bottomNode, dropNode)){
								CanChange = true;
							}
						}
						if(CanChange) {
							TreeNode insertedNode = (TreeNode)dropNode.Clone();
							bottomNode.Nodes.Add(insertedNode);
							bottomNode.Expand();
							treeView.SelectedNode = insertedNode;
							setFlag = true;
							setTarget = bottomNode;
							setNode = insertedNode;
						} else {
							e.Effect = DragDropEffects.None;
						}
						break;
					case DragDropTreeViewDragDropTargets.TreeView:
						// マウスポインタの下にあるTreeNodeを取得出来ない場合(上端外の時)
						// (ドロップされたTreeNodeがTreeView直下のTreeNodeになる場合)
						if(bottomNode == null && dropNode.TreeView == treeView) {
							TreeNode insertedNode = (TreeNode)dropNode.Clone();
							treeView.Nodes.Add(insertedNode);
							treeView.SelectedNode = insertedNode;
							setFlag = true;
							setTarget = treeView;
							setNode = insertedNode;
							break;
						}
						e.Effect = DragDropEffects.None;
						// TreeViewではなくTreeNodeにドロップしたら
						break;
				}
			} else {
				e.Effect = DragDropEffects.None;
			}
		}
		/// <summary>
		/// DropPosition が DropNode の子孫ノードかどうか、判別した結果を戻します。
		/// </summary>
		private bool IsSubNode(TreeNode DropNode, TreeNode DropPosition) {
			// This walks up the ancestors of DropPosition and is true only when DropNode is a
			// strict ancestor. For example, with A > B > C, IsSubNode(A, C) is true and
			// IsSubNode(C, A) is false.
			if(DropPosition.Parent == DropNode) {return true;}
			if(DropPosition.Parent != null) {
				return IsSubNode(DropNode, DropPosition.Parent);
			}
			return false;
		}
		private bool IsParentNode(TreeNode DropPosition, TreeNode DropNode) {
			// This is true when DropPosition is the current parent of DropNode, that is, when a
			// move would leave the node where it is.
			if(DropNode.Parent == DropPosition) {return true;}
			return false;
		}
		private bool IsSameTreeView(TreeNode Node1, TreeNode Node2) {
			// Nodes from another TreeView are rejected, since their TreeView property differs from
			// this control.
			if(Node1.TreeView == Node2.TreeView) {return true;}
			return false;
		}
		private TreeNode[] GetAllTreeNodes() {
			// The result lists each level's nodes before their descendants. With roots A and B,
			// where A has child A1, the order is A, B, A1.
			ArrayList TreeNodeList = GetTreeNodes(this);
			return (TreeNode[])TreeNodeList.ToArray(typeof(TreeNode));
		}
		private ArrayList GetTreeNodes(TreeView targetTreeView) {
			ArrayList TreeNodeList = new ArrayList();
			TreeNodeCollection tNC = targetTreeView.Nodes;
			TreeNodeList.AddRange(tNC);
			foreach(TreeNode tn in tNC) {
				if(tn.Nodes.Count > 0) {
					TreeNodeList.AddRange(GetTreeNodes(tn));
				}
			}
			return TreeNodeList;
		}
		private ArrayList GetTreeNodes(TreeNode targetTreeNode) {
			ArrayList TreeNodeList = new ArrayList();
			TreeNodeCollection tNC = targetTreeNode.Nodes;
			TreeNodeList.AddRange(tNC);
			foreach(TreeNode tn in tNC) {
				if(0 < tn.Nodes.Count) {
					TreeNodeList.AddRange(GetTreeNodes(tn));
				}
			}
			return TreeNodeList;
		}
		/// <summary>
		/// AfterDragDrop イベントを発生させます。
		/// </summary>
		private void OnAfterDragDrop(DragDropTreeViewAfterDragDropEventArgs e) {
			// The event is raised on the thread that ran the drag, after the tree has been
			// changed. For a move that means the original has already been removed.
			if(mAfterDragDropHandler != null) {
				mAfterDragDropHandler(this, e);
			}
		}
		#endregion

		#region プロパティ
		/// <summary>
		/// ドラッグ アンド ドロップのスタイルを取得または設定します。
		/// </summary>
		[Category("Behavior"), DefaultValue(DragDropTreeViewDragDropStyle.None), Description("ドラッグ アンド ドロップのスタイルを取得または設定します。")]
		public DragDropTreeViewDragDropStyle DragDropStyle {
			get {return mDragDropStyle;}
			set {mDragDropStyle = value;}
		}
		/// <summary>
		/// ドラッグ アンド ドロップ先を取得または設定します。
		/// </summary>
		[Category("Behavior"), DefaultValue(DragDropTreeViewDragDropTargets.Both), Description("ドラッグ アンド ドロップ先を取得または設定します。")]
		public DragDropTreeViewDragDropTargets DragDropTargets {
			get {return mDragDropTarget;}
			set {mDragDropTarget = value;}
		}
		#endregion
	}

	#region クラス
	/// <summary>
	/// DragDropTreeView の DragDropTreeView.AfterDragDrop 
	/// イベント ハンドラで必要な情報を提供します。
	/// </summary>
	public sealed class DragDropTreeViewAfterDragDropEventArgs : System.EventArgs
	{
		/// <summary>
		/// ドロップ先の TreeNode または TreeView を格納する内部クラスのフィールドです。
		/// </summary>
		internal object mTarget;
		/// <summary>
		/// ドラッグ アンド ドロップで挿入された TreeNode を格納する内部クラスのフィールドです。
		/// </summary>
		internal TreeNode mDragDropNode;

		/// <summary>
		/// 新しいインスタンスを初期化します。
		/// </summary>
		public DragDropTreeViewAfterDragDropEventArgs()
		{
			mTarget = null;
			mDragDropNode = null;
		}

		#region プロパティ
		/// <summary>
		/// ドラッグ アンド ドロップ先のオブジェクトを取得します。
		/// </summary>
		[Browsable(false), Description("ドラッグ アンド ドロップ先のオブジェクトを取得します。")]
		public object Target {
			get {return mTarget;}
		}
		/// <summary>
		/// ドラッグ アンド ドロップしたノードを取得します。
		/// </summary>
		[Browsable(false), Description("ドラッグ アンド ドロップしたノードを取得します。")]
		public TreeNode DragDropNode {
			get {return mDragDropNode;}
		}
		#endregion
	}
	#endregion
	#region デリゲート
	/// <summary>
	/// AfterDragDropイベントを処理するメソッドを表します。
	/// </summary>
	public delegate void DragDropTreeViewAfterDragDropEventHandler(object sender, DragDropTreeViewAfterDragDropEventArgs e);
	#endregion
	#region 列挙型
	/// <summary>
	/// DragDropTreeViewコントロールのドラッグ アンド ドロップスタイル ( ドラッグ中のコントロールから ) を指定します。
	/// </summary>
	public enum DragDropTreeViewDragDropStyle {
		/// <summary>
		/// ドラッグ アンド ドロップの中で「Move」操作をするスタイルです。
		/// </summary>
		Move, 
		/// <summary>
		/// ドラッグ アンド ドロップの中で「Move」「Copy」操作をするスタイルです。
		/// </summary>
		MoveCopy, 
		/// <summary>
		/// ドラッグ アンド ドロップの中で「Move」「Copy」操作をしないスタイルです。
		/// </summary>
		None
	}
	/// <summary>
	/// DragDropTreeViewコントロールのドラッグ アンド ドロップターゲット (ドロップ先のコントロール) を指定します。
	/// </summary>
	public enum DragDropTreeViewDragDropTargets {
		/// <summary>
		/// ドラッグ アンド ドロップでターゲットとしているコントロールはTreeViewとTreeNodeです。
		/// </summary>
		Both, 
		/// <summary>
		/// ドラッグ アンド ドロップでターゲットとしているコントロールはTreeNodeだけです。
		/// </summary>
		TreeNode, 
		/// <summary>
		/// ドラッグ アンド ドロップでターゲットとしているコントロールはTreeViewだけです。
		/// </summary>
		TreeView
	}
	#endregion
}
