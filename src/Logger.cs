/*
 * Shows a growing text log in a custom-drawn control with a native vertical scroll bar, and a
 * context menu to jump to the end, copy, clear or save the log as a .txt file. Text lives in one
 * StringBuilder. Text, AppendText and ClearText keep a parallel list of line start offsets, so
 * OnPaint can cut out just the lines it has to draw. The scroll bar position is the index of the
 * top visible line, and the clamped position that SetScrollInfo returns is copied into
 * topLineIndex. Line height and the number of whole lines per page are measured in the constructor
 * and again on font and size changes, and every paint and invalidation rectangle is computed from
 * them.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace MonoScan
{
	public class Logger : Control
	{
		/// <summary>
		/// Client area as of the last resize; OnResize compares the new area against it to decide
		/// what to repaint.
		/// </summary>
		private Rectangle clientRectangle;
		private int lineHeight;
		private int charWidth;
		/// <summary>
		/// Index of the first visible line, kept equal to the position that SetScrollInfo returns.
		/// </summary>
		private int topLineIndex;
		/// <summary>
		/// Whole lines that fit the client height, rounded down, so a partial row at the bottom is
		/// never drawn; e.g. 100 pixels at 15 per line gives 6.
		/// </summary>
		private int pageLineCount;
		private StringFormat stringFormat;
		private MainForm mainForm;
		private BorderStyle borderStyle;
		private int textCapacity;
		private StringBuilder stringBuilder;
		/// <summary>
		/// Boxed start offset of each line in stringBuilder; entry 0 is always 0, so there is at
		/// least one line, possibly empty. Only the pairs CR LF and LF CR count as breaks, so a
		/// line ends two characters before the next start and a lone CR or LF stays inside its
		/// line.
		/// </summary>
		private ArrayList lineArrayList;
		private ToolStripMenuItem endMenuItem;
		private ToolStripMenuItem copyMenuItem;
		private ToolStripMenuItem clearMenuItem;
		private ToolStripMenuItem saveAsMenuItem;
		private Container components;

		public Logger()
		{
			InitializeComponent();
			borderStyle = BorderStyle.Fixed3D;
			textCapacity = 0x200000;
			stringBuilder = new StringBuilder(textCapacity);
			lineArrayList = new ArrayList();
			lineArrayList.Add(0);
			// Reading Handle creates the window here, so the font can be measured and the scroll
			// bar set up before the control is shown.
			using (Graphics graphics = Graphics.FromHwnd(Handle)) {
				SizeF sizeF = graphics.MeasureString("X", Font);
				lineHeight = (int)Math.Ceiling(sizeF.Height);
				charWidth = (int)Math.Ceiling(sizeF.Width);
			}
			// Taken after the handle exists: creating it may resize the client area.
			clientRectangle = ClientRectangle;
			pageLineCount = clientRectangle.Height / lineHeight;
			Win32.SCROLLINFO scrollInfo = new Win32.SCROLLINFO();
			scrollInfo.Size = (uint)Marshal.SizeOf(typeof(Win32.SCROLLINFO));
			scrollInfo.Mask = Win32.SIF.RANGE | Win32.SIF.PAGE | Win32.SIF.POS | Win32.SIF.DISABLENOSCROLL;
			scrollInfo.Min = 0;
			// An empty log is a single line, so the range is 0 to 0; DISABLENOSCROLL shows the bar
			// disabled instead of hiding it.
			scrollInfo.Max = 0;
			scrollInfo.Page = (uint)pageLineCount;
			scrollInfo.Pos = 0;
			topLineIndex = Win32.SetScrollInfo(Handle, SB.VERT, ref scrollInfo, false);
			stringFormat = new StringFormat();
			stringFormat.Alignment = StringAlignment.Near;
			stringFormat.LineAlignment = StringAlignment.Near;
			stringFormat.Trimming = StringTrimming.Character;
			// NoWrap keeps each line on one row, so row n of the client area always holds line
			// topLineIndex + n; longer lines are clipped at the right edge.
			stringFormat.FormatFlags = StringFormatFlags.NoWrap;
			// Passing components puts the menu in the container, so Dispose(bool) disposes it with
			// the control.
			ContextMenuStrip contextMenu = new ContextMenuStrip(components);
			contextMenu.Opening += contextMenu_Opening;
			endMenuItem = new ToolStripMenuItem();
			endMenuItem.Image = Properties.Resources.GoEnd;
			endMenuItem.Text = "Go End";
			endMenuItem.Click += endMenuItem_Click;
			ToolStripSeparator toolStripSeparator1 = new ToolStripSeparator();
			copyMenuItem = new ToolStripMenuItem();
			copyMenuItem.Image = Properties.Resources.Copy;
			copyMenuItem.Text = "Copy";
			copyMenuItem.Click += copyMenuItem_Click;
			clearMenuItem = new ToolStripMenuItem();
			clearMenuItem.Image = Properties.Resources.Clear;
			clearMenuItem.Text = "Clear";
			clearMenuItem.Click += clearMenuItem_Click;
			ToolStripSeparator toolStripSeparator2 = new ToolStripSeparator();
			saveAsMenuItem = new ToolStripMenuItem();
			saveAsMenuItem.Image = Properties.Resources.Save;
			saveAsMenuItem.Text = "Save As...";
			saveAsMenuItem.Click += saveAsMenuItem_Click;
			contextMenu.Items.AddRange(new ToolStripItem[] {endMenuItem, toolStripSeparator1, copyMenuItem, clearMenuItem, toolStripSeparator2, saveAsMenuItem});
			ContextMenuStrip = contextMenu;
			SetStyle(ControlStyles.UserPaint |
				ControlStyles.AllPaintingInWmPaint |
				ControlStyles.DoubleBuffer, true);
		}

		private void InitializeComponent()
		{
			components = new Container();
		}

		[DefaultValue(null)]		// Means Resetxxx does nothing.
		public MainForm MainForm
		{
			get { return mainForm; }
			set { mainForm = value; }
		}

		[DefaultValue(BorderStyle.Fixed3D)]
		public BorderStyle BorderStyle
		{
			get { return borderStyle; }
			set {
				if (value != borderStyle) {
					borderStyle = value;
					// UpdateStyles reapplies CreateParams, which turns the border style into
					// window styles.
					UpdateStyles();
				}
			}
		}

		[DefaultValue(0x200000)]
		public int TextCapacity
		{
			get { return textCapacity; }
			set {
				if (value != textCapacity) {
					textCapacity = value;
					// StringBuilder.Capacity cannot be set below the current Length, so text that
					// no longer fits is cleared first.
					if (value < stringBuilder.Length)
						ClearText();
					stringBuilder.Capacity = value;
				}
			}
		}

		[DefaultValue(0)]
		public int TextLength
		{
			get { return stringBuilder.Length; }
		}

		[DefaultValue("")]
		public override string Text
		{
			get { return stringBuilder.ToString(); }
			set {
				// Set string builder.
				stringBuilder.Length = 0;
				stringBuilder.Append(value);
				// Update line array list.
				lineArrayList.Clear();
				lineArrayList.Add(0);
				// Example: "ab\r\ncd" gives offsets [0, 4]. Skipping the second character of a
				// pair makes "\r\n\r" one break followed by a lone CR.
				for (int index = 0; index < value.Length; index++) {
					if (index + 1 < value.Length &&
						((value[index] == '\n' && value[index + 1] == '\r') ||
						(value[index] == '\r' && value[index + 1] == '\n'))) {
						lineArrayList.Add(index + 2);
						index++;
					}
				}
				// Set scroll bar.
				Win32.SCROLLINFO scrollInfo = new Win32.SCROLLINFO();
				scrollInfo.Size = (uint)Marshal.SizeOf(typeof(Win32.SCROLLINFO));
				scrollInfo.Mask = Win32.SIF.RANGE | Win32.SIF.PAGE | Win32.SIF.POS | Win32.SIF.DISABLENOSCROLL;
				scrollInfo.Min = 0;
				scrollInfo.Max = lineArrayList.Count - 1;
				scrollInfo.Page = (uint)pageLineCount;
				scrollInfo.Pos = Math.Max(lineArrayList.Count - pageLineCount, 0);
				topLineIndex = Win32.SetScrollInfo(Handle, SB.VERT, ref scrollInfo, true);
				Invalidate();
			}
		}

		/// <summary>
		/// Appends only while the current length is below textCapacity, so a single call can end
		/// above it. Once the length is at or past the limit, the Text setter replaces everything
		/// with the new text. The view follows the end only if the old last line was visible and
		/// the new lines run past the page; otherwise the top line stays put and only the rows that
		/// changed are repainted.
		/// </summary>
		public void AppendText(string text)
		{
			if (stringBuilder.Length < textCapacity) {
				// Update string builder.
				int oldLength = stringBuilder.Length;
				int oldLineCount = lineArrayList.Count;
				stringBuilder.Append(text);
				// Update line array list.
				// A pair split between the last append and this one is a line break too, unless
				// the last character already ended a pair.
				int start = 0;
				if (oldLength > 0 && text.Length > 0 && (int)lineArrayList[oldLineCount - 1] != oldLength &&
					((stringBuilder[oldLength - 1] == '\n' && text[0] == '\r') ||
					(stringBuilder[oldLength - 1] == '\r' && text[0] == '\n'))) {
					lineArrayList.Add(oldLength + 1);
					start = 1;
				}
				for (int index = start; index < text.Length; index++) {
					if (index + 1 < text.Length &&
						((text[index] == '\n' && text[index + 1] == '\r') ||
						(text[index] == '\r' && text[index + 1] == '\n'))) {
						// index counts within text, so oldLength shifts it to a buffer offset.
						lineArrayList.Add(oldLength + index + 2);
						index++;
					}
				}
				// Update scroll bar.
				if (oldLineCount <= topLineIndex + pageLineCount && lineArrayList.Count > topLineIndex + pageLineCount) {
					// Lines beyond the bottom just got displayed.
					// Scroll to bottom.
					Win32.SCROLLINFO scrollInfo = new Win32.SCROLLINFO();
					scrollInfo.Size = (uint)Marshal.SizeOf(typeof(Win32.SCROLLINFO));
					scrollInfo.Mask = Win32.SIF.RANGE | Win32.SIF.PAGE | Win32.SIF.POS | Win32.SIF.DISABLENOSCROLL;
					scrollInfo.Min = 0;
					scrollInfo.Max = lineArrayList.Count - 1;
					scrollInfo.Page = (uint)pageLineCount;
					// Example: a 10-line page at top 0 holding 8 lines that grows to 12 moves the
					// top to 2; the rectangle then covers the rows from the new top to the end.
					scrollInfo.Pos = lineArrayList.Count - pageLineCount;
					topLineIndex = Win32.SetScrollInfo(Handle, SB.VERT, ref scrollInfo, true);
					// Invalidate to bottom.
					Rectangle rectangle = new Rectangle(clientRectangle.Left, clientRectangle.Top,
						clientRectangle.Width, lineHeight * (lineArrayList.Count - topLineIndex));
					Invalidate(rectangle);
				}
				else {
					// Update scroll bar.
					if (lineArrayList.Count > oldLineCount) {
						// Only range and page change, so the position holds unless SetScrollInfo
						// has to clamp it.
						Win32.SCROLLINFO scrollInfo = new Win32.SCROLLINFO();
						scrollInfo.Size = (uint)Marshal.SizeOf(typeof(Win32.SCROLLINFO));
						scrollInfo.Mask = Win32.SIF.DISABLENOSCROLL | Win32.SIF.RANGE | Win32.SIF.PAGE;
						scrollInfo.Min = 0;
						scrollInfo.Max = lineArrayList.Count - 1;
						scrollInfo.Page = (uint)pageLineCount;
						topLineIndex = Win32.SetScrollInfo(Handle, SB.VERT, ref scrollInfo, true);
					}
					// Invalidate new lines.
					int firstInvalidLineIndex = Math.Max(oldLineCount - 1, topLineIndex);
					// Repainting starts at the old last line, which may have grown. Example: top
					// 0, page 10, 3 lines growing to 5 repaints rows 2 to 4. If the old end was
					// already below the page, the range is empty and nothing is repainted.
					int lastInvalidLineIndex = Math.Min(lineArrayList.Count, topLineIndex + pageLineCount);
					if (firstInvalidLineIndex < lastInvalidLineIndex) {
						Rectangle rectangle = new Rectangle(clientRectangle.Left,
							clientRectangle.Top + lineHeight * (firstInvalidLineIndex - topLineIndex),
							clientRectangle.Width, lineHeight * (lastInvalidLineIndex - firstInvalidLineIndex));
						Invalidate(rectangle);
					}
				}
			}
			else {
				// Past the limit the log restarts with just this text, scrolled to its last page.
				Text = text;
			}
		}

		/// <summary>
		/// Returns to the constructor's empty state: one empty line, a single-line range, top 0 and
		/// a full repaint.
		/// </summary>
		public void ClearText()
		{
			// Clear string builder.
			stringBuilder.Length = 0;
			// Clear line array list.
			lineArrayList.Clear();
			lineArrayList.Add(0);
			Win32.SCROLLINFO scrollInfo = new Win32.SCROLLINFO();
			scrollInfo.Size = (uint)Marshal.SizeOf(typeof(Win32.SCROLLINFO));
			scrollInfo.Mask = Win32.SIF.RANGE | Win32.SIF.PAGE | Win32.SIF.POS | Win32.SIF.DISABLENOSCROLL;
			scrollInfo.Min = 0;
			scrollInfo.Max = 0;
			scrollInfo.Page = (uint)pageLineCount;
			scrollInfo.Pos = 0;
			topLineIndex = Win32.SetScrollInfo(Handle, SB.VERT, ref scrollInfo, true);
			Invalidate();
		}

		protected override CreateParams CreateParams
		{
			get {
				CreateParams createParams = base.CreateParams;
				// Fixed3D uses the sunken client edge, FixedSingle a plain border, and any other
				// value neither.
				if (borderStyle == BorderStyle.Fixed3D) {
					createParams.ExStyle |= WS_EX.CLIENTEDGE;
					createParams.Style &= ~WS.BORDER;
				}
				else if (borderStyle == BorderStyle.FixedSingle) {
					createParams.ExStyle &= ~WS_EX.CLIENTEDGE;
					createParams.Style |= WS.BORDER;
				}
				else {
					createParams.ExStyle &= ~WS_EX.CLIENTEDGE;
					createParams.Style &= ~WS.BORDER;
				}
				// Added for every border style, so the native bar that SetScrollInfo drives always
				// exists.
				createParams.Style |= WS.VSCROLL;
				return createParams;
			}
		}

		// Notes: There is no HORIZONTAL, BOTH default case.
		protected override void WndProc(ref Message message)
		{
			switch (message.Msg) {
				case Win32.WM_VSCROLL:
					OnVerticalScroll(ref message);
					break;
				default:
					base.WndProc(ref message);
					break;
			}
		}

		protected override void OnPaint(PaintEventArgs pe)
		{
			int top = Math.Max(topLineIndex + pe.ClipRectangle.Top / lineHeight, topLineIndex);
			int bot = Math.Min(topLineIndex + pe.ClipRectangle.Bottom / lineHeight + 1, topLineIndex + pageLineCount);
			bot = Math.Min(bot, lineArrayList.Count);
			if (top < bot) {
				// Brush disposed in finally.
				Brush brush = new SolidBrush(SystemColors.WindowText);
				try {
					// Draw all but last line.
					RectangleF rectangleF = new RectangleF(clientRectangle.Left,
						clientRectangle.Top + lineHeight * (top - topLineIndex),
						clientRectangle.Width, lineHeight);
					int index;
					for (index = top; index < bot - 1; index++) {
						int startPos = (int)lineArrayList[index];
						// Subtracting 2 drops the break pair that comes before the next line's
						// start.
						int endPos = (int)lineArrayList[index + 1] - 2;
						string text = stringBuilder.ToString(startPos, endPos - startPos);
						pe.Graphics.DrawString(text, Font, brush, rectangleF, stringFormat);
						rectangleF.Y += lineHeight;
					}
					// Draw last line.
					int lastStartPos = (int)lineArrayList[index];
					// The final line of the text has no trailing pair, so it runs to the end of
					// the buffer.
					int lastEndPos = bot < lineArrayList.Count ? (int)lineArrayList[bot] - 2 : stringBuilder.Length;
					string lastText = stringBuilder.ToString(lastStartPos, lastEndPos - lastStartPos);
					pe.Graphics.DrawString(lastText, Font, brush, rectangleF, stringFormat);
				}
				finally {
					if (brush != null)
						brush.Dispose();
				}
			}
		}

		protected override void OnResize(EventArgs e)
		{
			// Creating the handle in the constructor may resize before the lines are measured.
			if (lineHeight == 0) {
				// lineHeight is still 0 here, and the divisions below would throw.
				base.OnResize(e);
				return;
			}
			Rectangle newClientRectangle = ClientRectangle;
			if (newClientRectangle.Height != clientRectangle.Height) {
				pageLineCount = newClientRectangle.Height / lineHeight;
				Win32.SCROLLINFO scrollInfo = new Win32.SCROLLINFO();
				scrollInfo.Size = (uint)Marshal.SizeOf(typeof(Win32.SCROLLINFO));
				scrollInfo.Mask = Win32.SIF.DISABLENOSCROLL | Win32.SIF.PAGE;
				scrollInfo.Page = (uint)pageLineCount;
				// Only the page size changes; a taller window can make SetScrollInfo move the
				// position back.
				int newTopLineIndex = Win32.SetScrollInfo(Handle, SB.VERT, ref scrollInfo, true);
				if (newTopLineIndex == topLineIndex) {
					// Invalidate to bottom.
					int startPos = Math.Min(clientRectangle.Bottom, newClientRectangle.Bottom) / lineHeight * lineHeight;
					// Rows above the smaller of the old and new bottoms, rounded down to a whole
					// row, are already correct. Example: lineHeight 15 and a bottom growing from
					// 100 to 160 repaint from y 90, where the previously partial row begins.
					Rectangle rectangle = new Rectangle(newClientRectangle.Left, startPos,
						newClientRectangle.Width, newClientRectangle.Bottom - startPos);
					Invalidate(rectangle);
				}
				else {
					topLineIndex = newTopLineIndex;
					Invalidate();
				}
			}
			if (newClientRectangle.Width != clientRectangle.Width) {
				// Invalidate one more char width in case something is cut off.
				int startPos = Math.Min(clientRectangle.Right, newClientRectangle.Right) - charWidth;
				// Example: with charWidth 8, narrowing from 300 to 200 pixels repaints x 192 to
				// 200, and widening from 200 to 300 repaints x 192 to 300.
				Rectangle rectangle = new Rectangle(startPos, newClientRectangle.Top,
					newClientRectangle.Right - startPos, newClientRectangle.Height);
				Invalidate(rectangle);
			}
			// Saved only now, because both checks above compare against the old size.
			clientRectangle = newClientRectangle;
			base.OnResize(e);
		}

		protected virtual void OnVerticalScroll(ref Message message)
		{
			// The low word of WParam carries the scroll request code.
			switch ((ushort)(int)message.WParam) {
				case Win32.SB_LINEUP:
					ScrollByLine(-1);
					message.Result = IntPtr.Zero;
					break;
				case Win32.SB_LINEDOWN:
					ScrollByLine(1);
					message.Result = IntPtr.Zero;
					break;
				case Win32.SB_PAGEUP:
					ScrollByPage(-1);
					message.Result = IntPtr.Zero;
					break;
				case Win32.SB_PAGEDOWN:
					ScrollByPage(1);
					message.Result = IntPtr.Zero;
					break;
				case Win32.SB_THUMBTRACK:
					Win32.SCROLLINFO scrollInfo = new Win32.SCROLLINFO();
					scrollInfo.Size = (uint)Marshal.SizeOf(typeof(Win32.SCROLLINFO));
					scrollInfo.Mask = Win32.SIF.TRACKPOS;
					Win32.GetScrollInfo(Handle, SB.VERT, out scrollInfo);
					// Dragging the thumb scrolls by the difference between the tracked position
					// and the current top line.
					ScrollByLine(scrollInfo.TrackPos - topLineIndex);
					message.Result = IntPtr.Zero;
					break;
				// Requests not listed here, such as the end of a scroll, go to default processing.
				default:
					// Sort of post processing.
					base.WndProc(ref message);
					break;
			}
		}

		private void ScrollByLine(int lineCount)
		{
			Win32.SCROLLINFO scrollInfo = new Win32.SCROLLINFO();
			scrollInfo.Size = (uint)Marshal.SizeOf(typeof(Win32.SCROLLINFO));
			scrollInfo.Mask = Win32.SIF.POS | Win32.SIF.DISABLENOSCROLL;
			// SetScrollInfo clamps the position to Min through Max - Page + 1 and returns what it
			// kept, so pushing past either end changes nothing and repaints nothing.
			scrollInfo.Pos = topLineIndex + lineCount;
			int newTopLineIndex = Win32.SetScrollInfo(Handle, SB.VERT, ref scrollInfo, true);
			if (newTopLineIndex != topLineIndex) {
				topLineIndex = newTopLineIndex;
				Win32.RECT scrollRectangle = new Win32.RECT();
				scrollRectangle.Left = clientRectangle.Left;
				scrollRectangle.Top = clientRectangle.Top;
				scrollRectangle.Right = clientRectangle.Right;
				// Only whole rows move; the partial row at the bottom lies outside this rectangle.
				scrollRectangle.Bottom = clientRectangle.Top + lineHeight * pageLineCount;
				Win32.RECT invalidateRectangle;
				Win32.ScrollWindowEx(Handle, 0, -lineCount * lineHeight, ref scrollRectangle, ref scrollRectangle,
					IntPtr.Zero, out invalidateRectangle, WSW.INVALIDATE);
				Invalidate(); // Mono: ScrollWindowEx (the user32 stand-in) moves and repaints nothing
			}
		}

		private void ScrollByPage(int pageCount)
		{
			Win32.SCROLLINFO scrollInfo = new Win32.SCROLLINFO();
			scrollInfo.Size = (uint)Marshal.SizeOf(typeof(Win32.SCROLLINFO));
			scrollInfo.Mask = Win32.SIF.POS | Win32.SIF.DISABLENOSCROLL;
			// Example: top 5 with a 10-line page asks for 15 on page down, and for -5 on page up,
			// which is clamped to 0.
			scrollInfo.Pos = topLineIndex + pageCount * pageLineCount;
			int newTopLineIndex = Win32.SetScrollInfo(Handle, SB.VERT, ref scrollInfo, true);
			if (newTopLineIndex != topLineIndex) {
				topLineIndex = newTopLineIndex;
				Invalidate();
			}
		}

		protected override void OnFontChanged(EventArgs e)
		{
			using (Graphics graphics = Graphics.FromHwnd(Handle)) {
				SizeF sizeF = graphics.MeasureString("X", Font);
				lineHeight = (int)Math.Ceiling(sizeF.Height);
				charWidth = (int)Math.Ceiling(sizeF.Width);
			}
			// Uses the cached client height; a font taller than the client gives 0 whole lines.
			pageLineCount = clientRectangle.Height / lineHeight;
			Win32.SCROLLINFO scrollInfo = new Win32.SCROLLINFO();
			scrollInfo.Size = (uint)Marshal.SizeOf(typeof(Win32.SCROLLINFO));
			scrollInfo.Mask = Win32.SIF.DISABLENOSCROLL | Win32.SIF.PAGE;
			scrollInfo.Page = (uint)pageLineCount;
			// A new page size can clamp the position, so the returned value becomes the top line.
			topLineIndex = Win32.SetScrollInfo(Handle, SB.VERT, ref scrollInfo, true);
			Invalidate();
			base.OnFontChanged(e);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
				components.Dispose();
			base.Dispose(disposing);
		}

		private void contextMenu_Opening(object sender, CancelEventArgs e)
		{
			int length = stringBuilder.Length;
			// Go End stays enabled even when the log is empty; the other actions need text.
			copyMenuItem.Enabled = length != 0;
			saveAsMenuItem.Enabled = length != 0;
			clearMenuItem.Enabled = length != 0;
		}

		private void endMenuItem_Click(object sender, EventArgs e)
		{
			// Asks for the last line as the top; clamping yields the start of the last page, e.g.
			// 50 lines with a 10-line page give top 40.
			ScrollByLine(lineArrayList.Count - 1 - topLineIndex);
		}

		private void copyMenuItem_Click(object sender, EventArgs e)
		{
			try {
				if (stringBuilder.Length != 0) {
					// Update paints any pending invalid region before the clipboard call.
					Update();
					// true keeps the text on the clipboard after the application exits.
					Clipboard.SetDataObject(stringBuilder.ToString(), true);
				}
			}
			catch (Exception ex) {
				// Failures are reported through mainForm instead of escaping the event handler.
				mainForm.HandleException("Could not copy log", ex);
			}
		}

		private void clearMenuItem_Click(object sender, EventArgs e)
		{
			try {
				if (stringBuilder.Length != 0) {
					Update();
					ClearText();
				}
			}
			catch (Exception ex) {
				mainForm.HandleException("Could not clear log", ex);
			}
		}

		private void saveAsMenuItem_Click(object sender, EventArgs e)
		{
			try {
				if (stringBuilder.Length != 0) {
					Update();
					SaveFileDialog saveFileDialog = new SaveFileDialog();
					saveFileDialog.Title = " Save Log";
					saveFileDialog.Filter = "Text Files (*.txt)|*.txt|All Files (*.*)|*.*";
					saveFileDialog.FilterIndex = 1;
					DialogResult dialogResult = mainForm.ShowDialogFile(mainForm, saveFileDialog, ShowDialogOptions.NoThrow);
					if (dialogResult != DialogResult.Cancel) {
						// The chosen extension selects the output format in Write.
						string fileType = Path.GetExtension(saveFileDialog.FileName);
						if (File.Exists(saveFileDialog.FileName)) {
							// Try to replace file.
							string tempFilePath = saveFileDialog.FileName + ".tmp";
							FileStream tempFileStream = new FileStream(
								tempFilePath, FileMode.Create, FileAccess.Write, FileShare.Read, 0x1000);
							try {
								using (tempFileStream) {
									Write(fileType, tempFileStream);
								}
								File.Replace(tempFilePath, saveFileDialog.FileName, null);
							}
							catch {
								// Any failure removes the side file and rethrows to the outer
								// handler, which reports it.
								File.Delete(tempFilePath);
								throw;
							}
						}
						else {
							// CreateNew fails if the file has appeared since the existence check.
							// The stream is opened outside the try, so that failure deletes
							// nothing.
							FileStream fileStream = new FileStream(
								saveFileDialog.FileName, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 0x1000);
							try {
								using (fileStream) {
									Write(fileType, fileStream);
								}
							}
							catch {
								// Removes the partial file, e.g. after Write rejects an
								// unsupported extension.
								File.Delete(saveFileDialog.FileName);
								throw;
							}
						}
					}
				}
			}
			catch (Exception ex) {
				mainForm.HandleException("Could not save log", ex);
			}
		}

		private void Write(string fileType, FileStream fileStream)
		{
			// Only .txt, in any letter case, is accepted; anything else throws, and the caller
			// then deletes the file it created.
			if (string.Equals(fileType, ".txt", StringComparison.OrdinalIgnoreCase)) {
				// StreamWriter defaults to UTF-8 without a byte order mark, and disposing it also
				// closes fileStream.
				using (StreamWriter streamWriter = new StreamWriter(fileStream)) {
					streamWriter.Write(stringBuilder.ToString());
				}
			}
			else
				throw new Exception(string.Format("Unsupported file type '{0}'", fileType));
		}
	}
}
