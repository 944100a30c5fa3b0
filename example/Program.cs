using System;
using System.Windows.Forms;
using Man.Windows.Forms;

// A form with one DragDropTreeView whose nodes can be moved (and copied with Ctrl) by drag and drop.
// Arguments: [DragDropStyle] [DragDropTargets], by name; MoveCopy and Both when absent.
static class Program
{
	[STAThread]
	static void Main(string[] args)
	{
		DragDropTreeView tree = new DragDropTreeView();
		tree.Dock = DockStyle.Fill;
		tree.DragDropStyle = (DragDropTreeViewDragDropStyle)Enum.Parse(typeof(DragDropTreeViewDragDropStyle), args.Length > 0 ? args[0] : "MoveCopy");
		tree.DragDropTargets = (DragDropTreeViewDragDropTargets)Enum.Parse(typeof(DragDropTreeViewDragDropTargets), args.Length > 1 ? args[1] : "Both");

		TreeNode a1 = new TreeNode("A1", new TreeNode[] { new TreeNode("A1a") });
		tree.Nodes.Add(new TreeNode("A", new TreeNode[] { a1, new TreeNode("A2") }));
		tree.Nodes.Add("B");
		tree.Nodes.Add("C");
		tree.ExpandAll();

		tree.AfterDragDrop += delegate(object sender, DragDropTreeViewAfterDragDropEventArgs e) {
			TreeNode target = e.Target as TreeNode;
			Console.WriteLine("AfterDragDrop {0} onto {1}", e.DragDropNode.FullPath, target != null ? target.FullPath : "tree");
			Console.Out.Flush();
		};

		Form form = new Form();
		form.Text = "DragDropTreeView";
		form.Controls.Add(tree);
		Application.Run(form);
	}
}
