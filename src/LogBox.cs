/*
 * Shows a scrolling log whose text lives in one StringBuilder, and paints only the lines in view.
 * A line table holds the start offset of each line, where a line break is a two-character CR LF or
 * LF CR pair. Each path that changes the text rebuilds or extends that table and then pushes
 * range, page and position to the native vertical scroll bar. The position SetScrollInfo returns
 * becomes topLineIndex, which painting, appending, resizing and scrolling use to map line numbers
 * to pixel rows. An append made once the text has reached TextCapacity discards the old text, and
 * a context menu jumps to the end, copies, clears or saves the text as a .txt file.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace MonoScan {
	public class LogBox : Control {

		/// <summary>
		/// Top-left alignment with per-character trimming, used for every DrawString call in
		/// OnPaint.
		/// </summary>
		private StringFormat stringFormat;
		/// <summary>
		/// Client area as of the last resize; OnResize compares the new size against it to find
		/// newly exposed strips, and AppendText places invalidated lines with it.
		/// </summary>
		private Rectangle currentClientRectangle;
		/// <summary>
		/// Pixel height and width of the letter X in the current font, rounded up; each line
		/// occupies exactly lineHeight pixels.
		/// </summary>
		private int lineHeight;
		private int charWidth;
		/// <summary>
		/// Index of the first line shown, assigned only from the value SetScrollInfo returns, so it
		/// stays within the range the scroll bar allows.
		/// </summary>
		private int topLineIndex;
		/// <summary>
		/// Number of whole lines that fit in the client height; a partial line at the bottom is not
		/// counted and OnPaint never draws it.
		/// </summary>
		private int pageLineCount;
		private MenuItem endMenuItem;
		private MenuItem copyMenuItem;
		private MenuItem clearMenuItem;
		private MenuItem saveAsMenuItem;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private Container components;

		private MainForm mainForm;
		private BorderStyle borderStyle;

		/// <summary>
		/// Limit checked before each append, so one appended string can push the text past it
		/// before the next append discards everything.
		/// </summary>
		private int textCapacity;
		private StringBuilder stringBuilder;
		/// <summary>
		/// Boxed int start offsets of each line in stringBuilder; every reset puts 0 in first, so
		/// the list is never empty and its count is the line count.
		/// </summary>
		private ArrayList lineArrayList;

		public LogBox() {

			InitializeComponent();

			this.borderStyle = BorderStyle.Fixed3D;
			// Default limit of 1,048,576 characters, also preallocated as the builder's capacity.
			this.textCapacity = 1024 * 1024;
			this.stringBuilder = new StringBuilder (this.textCapacity);
			this.lineArrayList = new ArrayList();
			this.lineArrayList.Add (0);

			this.stringFormat = new StringFormat();
			this.stringFormat.Alignment = StringAlignment.Near;
			this.stringFormat.LineAlignment = StringAlignment.Near;
			this.stringFormat.Trimming = StringTrimming.Character;

			this.currentClientRectangle = this.ClientRectangle;

			// Reading Handle creates the native window, which this Graphics and the SetScrollInfo
			// call below need.
			using (Graphics g = Graphics.FromHwnd (this.Handle)) {
				SizeF size = g.MeasureString ("X", this.Font);
				this.lineHeight = (int) Math.Ceiling (size.Height);
				this.charWidth = (int) Math.Ceiling (size.Width);
			}

			// Example: a 200-pixel client with 15-pixel lines gives 13 whole lines.
			this.pageLineCount = this.currentClientRectangle.Height / this.lineHeight;

			Win32.SCROLLINFO si;
			si = new Win32.SCROLLINFO();
			si.Size = (uint) Marshal.SizeOf (typeof (Win32.SCROLLINFO));
			si.Mask = Win32.SIF_RANGE | Win32.SIF_PAGE | Win32.SIF_POS;
			si.Min = 0;
			si.Max = this.lineArrayList.Count - 1;
			si.Page = (uint) this.pageLineCount;
			si.Pos = 0;
			// Range covers every line index and the page is the visible line count, so the thumb
			// size reflects how much of the log is on screen.
			this.topLineIndex = Win32.SetScrollInfo (this.Handle, Win32.SB_VERT, ref si, false);

			ContextMenu contextMenu = new ContextMenu();
			contextMenu.Popup += new EventHandler (this.contextMenu_Popup);

			this.endMenuItem = new MenuItem();
			this.endMenuItem.Text = "Go End";
			this.endMenuItem.Click += new EventHandler (this.endMenuItem_Click);

			MenuItem sepMenuItem1 = new MenuItem();
			sepMenuItem1.Text = "-";

			this.copyMenuItem = new MenuItem();
			this.copyMenuItem.Text = "Copy";
			this.copyMenuItem.Click += new EventHandler (this.copyMenuItem_Click);

			this.clearMenuItem = new MenuItem();
			this.clearMenuItem.Text = "Clear";
			this.clearMenuItem.Click += new EventHandler (this.clearMenuItem_Click);

			MenuItem sepMenuItem2 = new MenuItem();
			sepMenuItem2.Text = "-";

			this.saveAsMenuItem = new MenuItem();
			this.saveAsMenuItem.Text = "Save As...";
			this.saveAsMenuItem.Click += new EventHandler (this.saveAsMenuItem_Click);

			contextMenu.MenuItems.AddRange (new MenuItem[] {
				endMenuItem,
				sepMenuItem1,
				copyMenuItem,
				clearMenuItem,
				sepMenuItem2,
				saveAsMenuItem
			});

			this.ContextMenu = contextMenu;

			// UserPaint with double buffering makes OnPaint draw all content off-screen before it
			// is shown.
			SetStyle (ControlStyles.UserPaint, true);
			SetStyle (ControlStyles.AllPaintingInWmPaint, true);
			SetStyle (ControlStyles.DoubleBuffer, true);
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			this.components = new Container();
		}

		
		
		/// <summary>
		/// Owner used to show the save dialog and to report copy and save failures.
		/// </summary>
		public MainForm MainForm {
			get {
				return this.mainForm;
			}
			set {
				this.mainForm = value;
			}
		}

		public BorderStyle BorderStyle {
			get {
				return this.borderStyle;
			}
			set {
				if (value != this.borderStyle) {
					this.borderStyle = value;
					// UpdateStyles makes the window re-read CreateParams so the new border takes
					// effect.
					this.UpdateStyles();
				}
			}
		}

		public int TextCapacity {

			get {
				return this.textCapacity;
			}

			set {

				if (value != this.textCapacity) {

					// StringBuilder.Capacity cannot be set below the current Length, so shrinking
					// below the stored text discards it all first.
					if (value < this.stringBuilder.Length) {

						// reset the string builder and the line array
						this.stringBuilder.Length = 0;
						this.lineArrayList.Clear();
						this.lineArrayList.Add (0);

						// Adjust the vertical scroll bar
						Win32.SCROLLINFO si;
						si = new Win32.SCROLLINFO();
						si.Size = (uint) Marshal.SizeOf (typeof (Win32.SCROLLINFO));
						si.Mask = Win32.SIF_RANGE | Win32.SIF_PAGE | Win32.SIF_POS;
						si.Min = 0;
						si.Max = 0;
						si.Page = 0;
						si.Pos = 0;
						this.topLineIndex = Win32.SetScrollInfo (this.Handle, Win32.SB_VERT, ref si, true);
						this.Invalidate();
					}

					this.stringBuilder.Capacity = value;
					this.textCapacity = value;
				}
			}
		}

		/// <summary>
		/// The getter returns the whole buffer, line breaks included.
		/// </summary>
		public override string Text {

			get {
				return this.stringBuilder.ToString();
			}

			set {
				// Replaces everything without checking TextCapacity, rebuilds the line table from
				// scratch and scrolls back to the top.
				this.stringBuilder.Length = 0;
				this.stringBuilder.Append (value);
				this.lineArrayList.Clear();
				this.lineArrayList.Add (0);

				for (int i = 0; i < value.Length; i++)
				{
					// Example: "a\r\nb" gives offsets 0 and 3; a lone CR or LF does not start a
					// new line.
					if ((i + 1 < value.Length) &&
						((value[i] == '\n' && value[i + 1] == '\r') ||
						(value[i] == '\r' && value[i + 1] == '\n'))) {
						this.lineArrayList.Add (i + 2);
						// Skips the second break character; without this, CR LF CR LF would also
						// match the LF CR in its middle and yield three breaks instead of two.
						i++;
					}
				}

				// Adjust the vertical scroll bar
				Win32.SCROLLINFO si;
				si = new Win32.SCROLLINFO();
				si.Size = (uint) Marshal.SizeOf (typeof (Win32.SCROLLINFO));
				si.Mask = Win32.SIF_RANGE | Win32.SIF_PAGE | Win32.SIF_POS;
				si.Min = 0;
				si.Max = this.lineArrayList.Count - 1;
				si.Page = (uint) this.pageLineCount;
				si.Pos = 0;
				this.topLineIndex = Win32.SetScrollInfo (this.Handle, Win32.SB_VERT, ref si, true);

				this.Invalidate();
			}
		}

		public void AppendText (string text) {

			// Null or empty text changes nothing.
			if (text != null && text.Length > 0) {

				// The test uses the length before this append, so the buffer can end up longer
				// than TextCapacity; the next append then takes the else branch.
				if (this.stringBuilder.Length < this.textCapacity) {

					// this capacity is not exceeded yet

					int start = this.stringBuilder.Length;

					this.stringBuilder.Append (text);

					// Line count before appending; its last line is the one the new text may have
					// lengthened.
					int lastLineCount = this.lineArrayList.Count;
					for (int i = 0; i < text.Length; i++)
					{
						if ((i + 1 < text.Length) &&
							((text[i] == '\n' && text[i + 1] == '\r') ||
							(text[i] == '\r' && text[i + 1] == '\n'))) {
							// Offsets are shifted by start because the table indexes the whole
							// buffer, not the appended string.
							this.lineArrayList.Add (start + i + 2);
							i++;
						}
					}

					// Adjust the vertical scroll bar
					Win32.SCROLLINFO si;
					si = new Win32.SCROLLINFO();
					si.Size = (uint) Marshal.SizeOf (typeof (Win32.SCROLLINFO));
					// Position is left out of the mask so the current view is kept while the range
					// grows.
					si.Mask = Win32.SIF_RANGE | Win32.SIF_PAGE;
					si.Min = 0;
					si.Max = this.lineArrayList.Count - 1;
					si.Page = (uint) this.pageLineCount;
					this.topLineIndex = Win32.SetScrollInfo (this.Handle, Win32.SB_VERT, ref si, true);

					int firstLine = Math.Max (lastLineCount - 1, this.topLineIndex);
					int lastLine = Math.Min (this.lineArrayList.Count, this.topLineIndex + this.pageLineCount);

					if (firstLine < lastLine) {

						// invalidate the changed area
						Rectangle rect = new Rectangle (
							this.currentClientRectangle.Left,
							this.currentClientRectangle.Top + (this.lineHeight * (firstLine - this.topLineIndex)),
							this.currentClientRectangle.Width,
							this.lineHeight * (lastLine - firstLine));
						this.Invalidate (rect);
					}

					if (lastLineCount <= this.topLineIndex + this.pageLineCount &&
						this.lineArrayList.Count > this.topLineIndex + this.pageLineCount) {

						// roll down while appending text
						this.ScrollByLine (this.lineArrayList.Count - this.topLineIndex - this.pageLineCount);
					}

				} else {

					// the maximum capacity is exceeded

					// clear the existing buffer
					this.stringBuilder.Length = 0;

					// Only the new string is kept, so its offsets are counted from 0.
					this.stringBuilder.Append (text);

					this.lineArrayList.Clear();
					this.lineArrayList.Add (0);

					for (int i = 0; i < text.Length; i++)
					{
						if ((i + 1 < text.Length) &&
							((text[i] == '\n' && text[i + 1] == '\r') ||
							(text[i] == '\r' && text[i + 1] == '\n'))) {
							this.lineArrayList.Add (i + 2);
							i++;
						}
					}

					// Adjust the vertical scroll bar
					Win32.SCROLLINFO si;
					si = new Win32.SCROLLINFO();
					si.Size = (uint) Marshal.SizeOf (typeof (Win32.SCROLLINFO));
					si.Mask = Win32.SIF_RANGE | Win32.SIF_PAGE | Win32.SIF_POS;
					si.Min = 0;
					si.Max = this.lineArrayList.Count - 1;
					si.Page = (uint) this.pageLineCount;
					// Opens on the last page, e.g. 25 lines with a page of 10 gives position 15.
					si.Pos = Math.Max (this.lineArrayList.Count - this.pageLineCount, 0);
					this.topLineIndex = Win32.SetScrollInfo (this.Handle, Win32.SB_VERT, ref si, true);

					this.Invalidate();
				}
			}
		}

		/// <summary>
		/// Character count of the buffer, line breaks included.
		/// </summary>
		public int TextLength {
			get {
				return this.stringBuilder.Length;
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing) {
			if (disposing) {
				if (components != null) {
					components.Dispose();
				}
			}
			base.Dispose (disposing);
		}
		
		
		
		protected override CreateParams CreateParams {
			get {
				CreateParams createParams = base.CreateParams;

				// Fixed3D maps to the sunken client-edge extended style, FixedSingle to a plain
				// border, and any other value to neither.
				if (this.borderStyle == BorderStyle.Fixed3D) {
					createParams.ExStyle |= NativeMethods.WS_EX_CLIENTEDGE;
					createParams.Style &= (~NativeMethods.WS_BORDER);
				}
				else if (this.borderStyle == BorderStyle.FixedSingle) {
					createParams.ExStyle &= (~NativeMethods.WS_EX_CLIENTEDGE);
					createParams.Style |= NativeMethods.WS_BORDER;
				} else {
					createParams.ExStyle &= (~NativeMethods.WS_EX_CLIENTEDGE);
					createParams.Style &= (~NativeMethods.WS_BORDER);
				}

				// The native vertical scroll bar is part of every style; all scrolling is driven
				// through it.
				createParams.Style |= NativeMethods.WS_VSCROLL;

				return createParams;
			}
		}
		
		protected override void OnPaint(PaintEventArgs pe) {

			int firstLine = Math.Max (
				this.topLineIndex + pe.ClipRectangle.Top / this.lineHeight,
				this.topLineIndex);

			int lastLine = Math.Min (
				this.topLineIndex + pe.ClipRectangle.Bottom / this.lineHeight + 1,
				Math.Min (this.topLineIndex + this.pageLineCount, this.lineArrayList.Count));

			if (firstLine < lastLine) {

				// End of the last drawn line: the next line's start minus its two break
				// characters, or the buffer end when the final line is drawn.
				int lastBodyIndex =
					lastLine < this.lineArrayList.Count ?
						(int) this.lineArrayList[lastLine] - 2 :
						this.stringBuilder.Length;

				Brush bodyBrush = new SolidBrush (SystemColors.WindowText);
				try {

					Rectangle rect = this.ClientRectangle;
					// One line-high rectangle starting at firstLine's row relative to
					// topLineIndex, moved down one row per line.
					RectangleF drawRect = new RectangleF (
						rect.Left,
						rect.Top + this.lineHeight * (firstLine - this.topLineIndex),
						rect.Width,
						this.lineHeight);

					int i;
					for (i = firstLine; i < lastLine - 1; i++)
					{
						int startIndex = (int) this.lineArrayList[i];
						// Each line ends two characters before the next line's start, which leaves
						// out the break pair.
						int endIndex = (int) this.lineArrayList[i + 1] - 2;
						string line = this.stringBuilder.ToString (startIndex, endIndex - startIndex);
						pe.Graphics.DrawString (line, this.Font, bodyBrush, drawRect, this.stringFormat);
						drawRect.Y += this.lineHeight;
					}

					// i equals lastLine - 1 here; that line is drawn separately because its end
					// comes from lastBodyIndex.
					int lastStartIndex = (int) this.lineArrayList[i];
					string lastLineText = this.stringBuilder.ToString (lastStartIndex, lastBodyIndex - lastStartIndex);
					pe.Graphics.DrawString (lastLineText, this.Font, bodyBrush, drawRect, this.stringFormat);

				} finally {
					if (bodyBrush != null)
						bodyBrush.Dispose();
				}
			}

			base.OnPaint (pe);
		}

		protected override void OnResize (EventArgs e) {

			Rectangle newClientRectangle = this.ClientRectangle;

			if (newClientRectangle.Height != this.currentClientRectangle.Height) {

				this.pageLineCount = newClientRectangle.Height / this.lineHeight;

				Win32.SCROLLINFO si;
				si = new Win32.SCROLLINFO();
				si.Size = (uint) Marshal.SizeOf (typeof (Win32.SCROLLINFO));
				si.Mask = Win32.SIF_PAGE;
				si.Page = (uint) this.pageLineCount;
				// A larger page near the end can make the native bar pull the position back to
				// keep the last page full; comparing the returned value shows whether that
				// happened.
				int newTopLineIndex = Win32.SetScrollInfo (this.Handle, Win32.SB_VERT, ref si, true);

				if (newTopLineIndex == this.topLineIndex) {

					// just invalidate the added rectangle area
					int bottom = Math.Min (this.currentClientRectangle.Bottom, newClientRectangle.Bottom) / this.lineHeight * this.lineHeight;					
					Rectangle rect = new Rectangle (
						this.currentClientRectangle.Left,
						bottom,
						this.currentClientRectangle.Width,
						newClientRectangle.Bottom - bottom);
					this.Invalidate (rect);

				} else {

					this.topLineIndex = newTopLineIndex;
					this.Invalidate();
				}
			}

			if (newClientRectangle.Width != this.currentClientRectangle.Width) {

				// just invalidate the added rectangle area
				int right = Math.Min (this.currentClientRectangle.Right, newClientRectangle.Right) - this.charWidth;
				Rectangle rect = new Rectangle (
					right,
					this.currentClientRectangle.Top,
					newClientRectangle.Right - right,
					this.currentClientRectangle.Height);
				this.Invalidate (rect);
			}
			
			// Stored only after both comparisons, which need the old size.
			this.currentClientRectangle = newClientRectangle;

			base.OnResize (e);
		}
		
		protected override void OnFontChanged (EventArgs e) {

			// update the current font parameter
			using (Graphics g = Graphics.FromHwnd (this.Handle)) {
				SizeF size = g.MeasureString ("X", this.Font);
				this.lineHeight = (int) Math.Ceiling (size.Height);
				this.charWidth = (int) Math.Ceiling (size.Width);
			}

			// Adjust the number of lins per page
			this.pageLineCount = this.currentClientRectangle.Height / this.lineHeight;

			// Adjust the vertical scroll bar
			Win32.SCROLLINFO si;
			si = new Win32.SCROLLINFO();
			si.Size = (uint) Marshal.SizeOf (typeof (Win32.SCROLLINFO));
			si.Mask = Win32.SIF_PAGE;
			si.Page = (uint) this.pageLineCount;
			// Only the page is set; the returned position may be clamped for the new page size.
			this.topLineIndex = Win32.SetScrollInfo (this.Handle, Win32.SB_VERT, ref si, true);

			// repaint the client rectangle
			this.Invalidate();

			base.OnFontChanged (e);
		}
		
		protected override void WndProc (ref Message m) {

			if (m.Msg == Win32.WM_VSCROLL) {

				// The low word of wParam holds the scroll request; requests not handled here go to
				// the base procedure.
				switch (m.WParam.ToInt32() & 0xffff) {

					case Win32.SB_LINEUP :
						this.ScrollByLine (-1);
						return;

					case Win32.SB_LINEDOWN :
						this.ScrollByLine (+1);
						return;

					case Win32.SB_PAGEUP :
						this.ScrollByPage (-1);
						return;

					case Win32.SB_PAGEDOWN :
						this.ScrollByPage (+1);
						return;

					case Win32.SB_THUMBTRACK :
						// The thumb position is the new top line, so it is turned into a relative
						// line scroll. It is read whole from the scroll bar, as the high word of
						// wParam holds only 16 bits of it.
						Win32.SCROLLINFO si = new Win32.SCROLLINFO();
						si.Size = (uint) Marshal.SizeOf (typeof (Win32.SCROLLINFO));
						si.Mask = Win32.SIF_TRACKPOS;
						Win32.GetScrollInfo (this.Handle, Win32.SB_VERT, ref si);
						this.ScrollByLine (si.TrackPos - this.topLineIndex);
						return;
				}
			}

			base.WndProc (ref m);
		}

		private void ScrollByLine (int lineCount) {

			Win32.SCROLLINFO si;
			si = new Win32.SCROLLINFO();
			si.Size = (uint) Marshal.SizeOf (typeof (Win32.SCROLLINFO));
			si.Mask = Win32.SIF_POS | Win32.SIF_TRACKPOS;
			// The native bar clamps the requested position, so the returned value can differ from
			// it or equal the old top when already at an end.
			si.Pos = this.topLineIndex + lineCount;
			int newTopLineIndex = Win32.SetScrollInfo (this.Handle, Win32.SB_VERT, ref si, true);

			if (newTopLineIndex != this.topLineIndex) {
				this.topLineIndex = newTopLineIndex;

				Rectangle clientRectangle = this.ClientRectangle;

				Win32.RECT rcScroll;
				rcScroll = new Win32.RECT();
				rcScroll.Left = clientRectangle.Left;
				rcScroll.Top = clientRectangle.Top;
				rcScroll.Right = clientRectangle.Right;
				// Only the rows of whole lines are scrolled; the partial strip below them is left
				// alone.
				rcScroll.Bottom = clientRectangle.Top + this.lineHeight * this.pageLineCount;

				Win32.RECT rcInvalid;
				// Shifts the painted pixels by lineCount rows, up for positive counts, and
				// SW_INVALIDATE marks the uncovered rows so OnPaint draws only those.
				Win32.ScrollWindowEx (
					this.Handle, 
					0, 
					-lineCount * this.lineHeight, 
					ref rcScroll, 
					ref rcScroll, 
					IntPtr.Zero, 
					out rcInvalid, 
					Win32.SW_INVALIDATE);
			}
		}

		private void ScrollByPage (int pageCount) {

			Win32.SCROLLINFO si;
			si = new Win32.SCROLLINFO();
			si.Size = (uint) Marshal.SizeOf (typeof (Win32.SCROLLINFO));
			si.Mask = Win32.SIF_POS | Win32.SIF_TRACKPOS;
			// Moves by whole pages and repaints the whole area rather than scrolling pixels.
			si.Pos = this.topLineIndex + pageCount * this.pageLineCount;
			int newTopLineIndex = Win32.SetScrollInfo (this.Handle, Win32.SB_VERT, ref si, true);

			if (newTopLineIndex != this.topLineIndex) {
				this.topLineIndex = newTopLineIndex;
				this.Invalidate();
			}
		}

		private void contextMenu_Popup (object sender, EventArgs e) {

			int length = this.stringBuilder.Length;

			// Go End stays enabled; the other items need text.
			this.copyMenuItem.Enabled = length != 0;
			this.saveAsMenuItem.Enabled = length != 0;
			this.clearMenuItem.Enabled = length != 0;
		}

		private void copyMenuItem_Click (object sender, EventArgs e) {
			try {

				// true keeps the text on the clipboard after this application exits.
				Clipboard.SetDataObject (this.stringBuilder.ToString(), true);

			} catch (Exception ex) {
				this.mainForm.HandleException ("Could not copy log", ex);
			}
		}

		private void saveAsMenuItem_Click (object sender, EventArgs e) {
			try {

				SaveFileDialog saveFileDialog = new SaveFileDialog();
				saveFileDialog.Title = " Save Log";
				saveFileDialog.Filter = "Text Files (*.txt)|*.txt|All Files (*.*)|*.*";
				saveFileDialog.FilterIndex = 1;

				DialogResult result = this.mainForm.ShowDialogFile (this.mainForm, saveFileDialog, ShowDialogOptions.NoThrow);
				if (result == DialogResult.Cancel)
					return;

				// Passed to Write, which accepts only one extension.
				string fileType = Path.GetExtension (saveFileDialog.FileName);

				// An existing file is overwritten only once the new content is complete: the text
				// goes to a .tmp file beside it and File.Replace swaps it in, keeping no backup.
				if (File.Exists (saveFileDialog.FileName)) {
					// save a temporary file

					string tmpFile = saveFileDialog.FileName + ".tmp";
					FileStream fileStream = new FileStream (tmpFile, FileMode.Create, FileAccess.Write, FileShare.Read, 4096);
					try {
						using (fileStream) {
							Write (fileType, fileStream);
						}

						// now replace it with the actual file
						File.Replace (tmpFile, saveFileDialog.FileName, null);
					} catch {
						// Removes the partial temporary file and rethrows to the outer handler,
						// which reports the error.
						File.Delete (tmpFile);
						throw;
					}

				} else {

					// save the destination file itself
					FileStream fileStream = new FileStream (saveFileDialog.FileName, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 4096);
					try {
						using (fileStream) {
							Write (fileType, fileStream);
						}
					} catch {
						File.Delete (saveFileDialog.FileName);
						throw;
					}
				}
			} catch (Exception ex) {
				this.mainForm.HandleException ("Could not save log", ex);
			}
		}

		private void Write (string fileType, FileStream fileStream) {

			// Only .txt, in any letter case, is accepted; the stream is already open, so the
			// caller's catch deletes the empty file it created.
			if (!String.Equals (fileType, ".txt", StringComparison.OrdinalIgnoreCase))
				throw new Exception (String.Format ("Unsupported file type '{0}'", fileType));

			// StreamWriter writes UTF-8 by default, and disposing it flushes and closes the file
			// stream too.
			using (StreamWriter sw = new StreamWriter (fileStream)) {
				sw.Write (this.stringBuilder.ToString());
			}
		}

		/// <summary>
		/// Same reset as shrinking TextCapacity below the stored length.
		/// </summary>
		private void clearMenuItem_Click (object sender, EventArgs e) {

			// reset the string builder and the line array

			this.stringBuilder.Length = 0;
			this.lineArrayList.Clear();
			this.lineArrayList.Add (0);

			// Adjust the vertical scroll bar

			Win32.SCROLLINFO si;
			si = new Win32.SCROLLINFO();
			si.Size = (uint) Marshal.SizeOf (typeof (Win32.SCROLLINFO));
			si.Mask = Win32.SIF_RANGE | Win32.SIF_PAGE | Win32.SIF_POS;
			si.Min = 0;
			si.Max = 0;
			si.Page = 0;
			si.Pos = 0;
			this.topLineIndex = Win32.SetScrollInfo (this.Handle, Win32.SB_VERT, ref si, true);

			this.Invalidate();
		}

		private void endMenuItem_Click (object sender, EventArgs e) {

			// Asks for the last line as top; the native bar clamps this so the last page is shown.
			// Example: 50 lines, page 10, top 0 requests 49 and settles at 40.
			this.ScrollByLine (this.lineArrayList.Count - 1 - this.topLineIndex);
		}
	}
}
