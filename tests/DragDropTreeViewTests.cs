/*
 * Tests DragDropTreeView on a shown form holding the tree A(A1(A1a),A2),B,C that Show builds. A
 * test either drives a real mouse drag through RealDrag or calls the control's protected
 * OnDragOver and OnDragDrop through Drop and Raise. It then checks the tree's shape as a Dump
 * string, the selection, and the AfterDragDrop arguments collected by Record. xUnit makes a new
 * instance per test and calls Dispose afterward, which closes every form that test opened.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Man.Windows.Forms;
using Xunit;

// Each test puts the control on a shown form, as a program does, under Xvfb (see README.md).
// Real drags go through xdotool; the drop rules are reached by raising DragOver and DragDrop.
public class DragDropTreeViewTests : IDisposable
{
	/// <summary>
	/// Every form Show opens, so that Dispose can release it and no window outlives its test.
	/// </summary>
	readonly List<Form> forms = new List<Form>();

	public void Dispose()
	{
		foreach (Form form in forms) form.Dispose();
	}

	DragDropTreeView Show(DragDropTreeViewDragDropStyle style, DragDropTreeViewDragDropTargets targets)
	{
		// The form sits at the screen origin with a fixed size so that the screen points xdotool
		// gets stay on the display.
		Form form = new Form { StartPosition = FormStartPosition.Manual, Location = new Point(0, 0), Size = new Size(240, 240) };
		DragDropTreeView tree = new DragDropTreeView { Dock = DockStyle.Fill, DragDropStyle = style, DragDropTargets = targets };
		TreeNode a1 = new TreeNode("A1", new[] { new TreeNode("A1a") });
		tree.Nodes.Add(new TreeNode("A", new[] { a1, new TreeNode("A2") }));
		tree.Nodes.Add("B");
		tree.Nodes.Add("C");
		tree.ExpandAll();
		form.Controls.Add(tree);
		forms.Add(form);
		form.Show();
		// Gives the new form time to be created and laid out before tests read node Bounds.
		Pump(300);
		return tree;
	}

	/// <summary>
	/// Waits while still running the message loop, so the form keeps handling input, paint and drag
	/// messages; a plain Sleep would freeze it.
	/// </summary>
	static void Pump(int milliseconds)
	{
		Stopwatch watch = Stopwatch.StartNew();
		while (watch.ElapsedMilliseconds < milliseconds) {
			Application.DoEvents();
			System.Threading.Thread.Sleep(10);
		}
	}

	static string Dump(TreeNodeCollection nodes)
	{
		// Leaves give their text and parents add their children in parentheses, so the tree Show
		// builds dumps as "A(A1(A1a),A2),B,C".
		return string.Join(",", nodes.Cast<TreeNode>().Select(n => n.Nodes.Count == 0 ? n.Text : n.Text + "(" + Dump(n.Nodes) + ")"));
	}

	/// <summary>
	/// Walks a backslash-separated text path from the roots; First throws if a level has no match,
	/// and among duplicate texts it takes the first.
	/// </summary>
	static TreeNode At(TreeView tree, string path)
	{
		TreeNode node = null;
		TreeNodeCollection nodes = tree.Nodes;
		foreach (string text in path.Split('\\')) {
			node = nodes.Cast<TreeNode>().First(n => n.Text == text);
			nodes = node.Nodes;
		}
		return node;
	}

	static Point Center(TreeNode node)
	{
		// Midpoint of the node's row in client coordinates, rounded down by integer division.
		return new Point(node.Bounds.X + node.Bounds.Width / 2, node.Bounds.Y + node.Bounds.Height / 2);
	}

	static Point Empty(TreeView tree)
	{
		// A point 5 pixels above the client bottom, which is empty space only while the rows do
		// not reach that far.
		return new Point(20, tree.ClientSize.Height - 5);
	}

	static List<DragDropTreeViewAfterDragDropEventArgs> Record(DragDropTreeView tree, List<string> treeAtEvent)
	{
		List<DragDropTreeViewAfterDragDropEventArgs> raised = new List<DragDropTreeViewAfterDragDropEventArgs>();
		// The Dump snapshot is taken inside the handler, so it shows the tree as it stood when the
		// event fired.
		tree.AfterDragDrop += (sender, e) => { raised.Add(e); treeAtEvent.Add(Dump(tree.Nodes)); };
		return raised;
	}

	// A user's drag: xdotool presses the button over one point, moves in steps to the other and
	// releases it, while this thread pumps the form's messages. Mono's TreeView drags the node
	// under the first move, so that one stays on the pressed node.
	static void RealDrag(TreeView tree, Point fromClient, Point toClient)
	{
		// Each later step moves a fifth of the way, e.g. from y 50 to 150 it visits 70, 90, 110,
		// 130 and 150.
		Point a = tree.PointToScreen(fromClient), b = tree.PointToScreen(toClient);
		string steps = string.Format(" mousemove {0} {1} sleep 0.25", a.X + 4, a.Y);
		for (int i = 1; i <= 5; i++) {
			steps += string.Format(" mousemove {0} {1} sleep 0.25", a.X + (b.X - a.X) * i / 5, a.Y + (b.Y - a.Y) * i / 5);
		}
		// Moves to the start, presses the button, runs the steps and releases, with pauses so the
		// control sees each event separately.
		ProcessStartInfo start = new ProcessStartInfo("xdotool", string.Format("mousemove {0} {1} sleep 0.3 mousedown 1 sleep 0.3{2} mouseup 1", a.X, a.Y, steps));
		start.UseShellExecute = false;
		using (Process xdotool = Process.Start(start)) {
			while (!xdotool.HasExited) Pump(50);
		}
		Pump(500);
	}

	static DragEventArgs Args(TreeView tree, object data, Point client, int keyState, DragDropEffects allowed)
	{
		Point screen = tree.PointToScreen(client);
		// DragEventArgs takes screen coordinates, so the client point is converted first; bit 8 of
		// keyState is Ctrl.
		return new DragEventArgs(new DataObject(data), keyState, screen.X, screen.Y, allowed, DragDropEffects.None);
	}

	static void Raise(DragDropTreeView tree, string method, DragEventArgs e)
	{
		// OnDragOver and OnDragDrop are protected on Control; invoking them by reflection still
		// dispatches to DragDropTreeView's overrides.
		typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tree, new object[] { e });
	}

	// Raises DragOver, then DragDrop with the effect it granted, and returns that effect.
	static DragDropEffects Drop(DragDropTreeView tree, object data, Point client, int keyState = 0, DragDropEffects allowed = DragDropEffects.All)
	{
		DragEventArgs e = Args(tree, data, client, keyState, allowed);
		Raise(tree, "OnDragOver", e);
		DragDropEffects granted = e.Effect;
		// The same args go to DragDrop, carrying the effect DragOver granted, as a real drop
		// follows its last DragOver.
		Raise(tree, "OnDragDrop", e);
		return granted;
	}

	[Fact]
	public void MoveTakesNestedNodeWithItsChildrenUnderTarget()
	{
		DragDropTreeView tree = Show(DragDropTreeViewDragDropStyle.MoveCopy, DragDropTreeViewDragDropTargets.Both);
		List<string> treeAtEvent = new List<string>();
		List<DragDropTreeViewAfterDragDropEventArgs> raised = Record(tree, treeAtEvent);
		TreeNode b = At(tree, "B");

		RealDrag(tree, Center(At(tree, @"A\A1")), Center(b));

		// A1 moves with its child A1a and becomes B's last child.
		Assert.Equal("A(A2),B(A1(A1a)),C", Dump(tree.Nodes));
		Assert.True(b.IsExpanded);
		Assert.Same(b.Nodes[0], tree.SelectedNode);
		DragDropTreeViewAfterDragDropEventArgs after = Assert.Single(raised);
		Assert.Same(b, after.Target);
		Assert.Same(b.Nodes[0], after.DragDropNode);
		// The snapshot proves the move was complete before AfterDragDrop was raised.
		Assert.Equal("A(A2),B(A1(A1a)),C", treeAtEvent[0]);
	}

	[Fact]
	public void CtrlDropCopiesAndKeepsTheOriginal()
	{
		DragDropTreeView tree = Show(DragDropTreeViewDragDropStyle.MoveCopy, DragDropTreeViewDragDropTargets.Both);

		// Key state 8 holds Ctrl; the copy is appended under B and becomes the selected node.
		Assert.Equal(DragDropEffects.Copy, Drop(tree, At(tree, @"A\A2"), Center(At(tree, "B")), 8));
		Assert.Equal("A(A1(A1a),A2),B(A2),C", Dump(tree.Nodes));
		Assert.Same(At(tree, @"B\A2"), tree.SelectedNode);

		// A copy may land on the node's own parent and in its own subtree.
		Assert.Equal(DragDropEffects.Copy, Drop(tree, At(tree, @"A\A2"), Center(At(tree, "A")), 8));
		Assert.Equal("A(A1(A1a),A2,A2),B(A2),C", Dump(tree.Nodes));
		Assert.Equal(DragDropEffects.Copy, Drop(tree, At(tree, "A"), Center(At(tree, @"A\A1")), 8));
		// The copy inside A1 holds A's children as they were before the drop, so it never contains
		// itself.
		Assert.Equal("A(A1(A1a,A(A1(A1a),A2,A2)),A2,A2),B(A2),C", Dump(tree.Nodes));

		// Where the source allows no Copy, Ctrl makes it a move.
		Assert.Equal(DragDropEffects.Move, Drop(tree, At(tree, "C"), Center(At(tree, "B")), 8, DragDropEffects.Move));
	}

	[Fact]
	public void DropOnEmptySpaceAddsRootNodeAtTheEnd()
	{
		DragDropTreeView tree = Show(DragDropTreeViewDragDropStyle.Move, DragDropTreeViewDragDropTargets.Both);
		List<string> treeAtEvent = new List<string>();
		List<DragDropTreeViewAfterDragDropEventArgs> raised = Record(tree, treeAtEvent);

		RealDrag(tree, Center(At(tree, @"A\A2")), Empty(tree));

		// A2 is appended as the fourth root node.
		Assert.Equal("A(A1(A1a)),B,C,A2", Dump(tree.Nodes));
		DragDropTreeViewAfterDragDropEventArgs after = Assert.Single(raised);
		// A drop on empty space reports the tree itself as Target.
		Assert.Same(tree, after.Target);
		Assert.Same(tree.Nodes[3], after.DragDropNode);

		// Targets TreeView takes a drop on empty space as well.
		tree.DragDropTargets = DragDropTreeViewDragDropTargets.TreeView;
		Assert.Equal(DragDropEffects.Move, Drop(tree, At(tree, "B"), Empty(tree)));
		Assert.Equal("A(A1(A1a)),B,C,A2,B", Dump(tree.Nodes));
	}

	[Theory]
	[InlineData("None", "Both", @"A\A2", "B", 0)]          // style None takes no drop
	[InlineData("Move", "TreeNode", @"A\A2", "", 0)]       // empty space
	[InlineData("Move", "TreeNode", @"A\A2", "A", 0)]      // the current parent
	[InlineData("Move", "TreeView", @"A\A2", "B", 0)]      // any node
	[InlineData("Move", "Both", "A", "A", 0)]              // the node itself
	[InlineData("Move", "Both", "A", @"A\A1\A1a", 0)]      // its own subtree
	[InlineData("MoveCopy", "Both", @"A\A2", "A", 0)]      // the current parent, without Ctrl
	[InlineData("MoveCopy", "Both", @"A\A2", @"A\A2", 8)]  // a copy onto the node itself
	[InlineData("Move", "Both", "other tree", "B", 0)]
	[InlineData("Move", "Both", "other tree", "", 0)]
	[InlineData("Move", "TreeView", "other tree", "", 0)]
	[InlineData("Move", "Both", "text", "B", 0)]
	public void RefusedDropChangesNothing(string style, string targets, string dragged, string target, int keyState)
	{
		DragDropTreeView tree = Show(
			(DragDropTreeViewDragDropStyle)Enum.Parse(typeof(DragDropTreeViewDragDropStyle), style),
			(DragDropTreeViewDragDropTargets)Enum.Parse(typeof(DragDropTreeViewDragDropTargets), targets));
		// A string, a node owned by another TreeView, or a node of this tree at the given path.
		object data = dragged == "text" ? "text" : dragged == "other tree" ? new TreeView().Nodes.Add("B") : (object)At(tree, dragged);

		// An empty target selects empty space instead of a node.
		Assert.Equal(DragDropEffects.None, Drop(tree, data, target == "" ? Empty(tree) : Center(At(tree, target)), keyState));
		Assert.Equal("A(A1(A1a),A2),B,C", Dump(tree.Nodes));
	}

	[Fact]
	public void DragOverScrollsTowardThePointer()
	{
		DragDropTreeView tree = Show(DragDropTreeViewDragDropStyle.Move, DragDropTreeViewDragDropTargets.Both);
		tree.Nodes.Clear();
		// Forty rows overflow the 240-pixel form, so the tree has rows hidden below and later
		// above.
		for (int i = 0; i < 40; i++) tree.Nodes.Add("N" + i);
		Pump(100);

		TreeNode last = tree.Nodes.Cast<TreeNode>().Last(n => n.IsVisible);
		Assert.False(last.NextNode.IsVisible);
		// A DragOver over the last visible row must scroll the next row into view.
		Raise(tree, "OnDragOver", Args(tree, tree.Nodes[0], Center(last), 0, DragDropEffects.All));
		Assert.True(last.NextNode.IsVisible);

		TreeNode top = tree.TopNode;
		Assert.False(top.PrevNode.IsVisible);
		// After that scroll, a DragOver over the top row must reveal the row above it.
		Raise(tree, "OnDragOver", Args(tree, tree.Nodes[0], Center(top), 0, DragDropEffects.All));
		Assert.True(top.PrevNode.IsVisible);
	}

	[Fact]
	public void DesignerFindsToolboxIconAndBehaviorMembers()
	{
		ToolboxBitmapAttribute icon = (ToolboxBitmapAttribute)Attribute.GetCustomAttribute(typeof(DragDropTreeView), typeof(ToolboxBitmapAttribute));
		// The toolbox bitmap attribute must resolve to a 16x16 image for the type.
		Assert.Equal(new Size(16, 16), icon.GetImage(typeof(DragDropTreeView)).Size);

		PropertyDescriptorCollection properties = TypeDescriptor.GetProperties(typeof(DragDropTreeView));
		DragDropTreeView fresh = new DragDropTreeView();
		foreach (string name in new[] { "DragDropStyle", "DragDropTargets" }) {
			Assert.Equal("Behavior", properties[name].Category);
			// A fresh control reports nothing to serialize, so its default values match the
			// designer's defaults.
			Assert.False(properties[name].ShouldSerializeValue(fresh));
		}
		Assert.Equal("Behavior", TypeDescriptor.GetEvents(typeof(DragDropTreeView))["AfterDragDrop"].Category);
	}
}
