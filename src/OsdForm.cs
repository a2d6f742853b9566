/*
 * Shows a small black window with one picture, placed low and centered on the primary screen's
 * working area, and hides it when a timer ticks. ShowOsd takes a picture from the resources by the
 * enum member's name, and ShowWhiteKbfor6 draws six bars. Both return at once while IsSupportOSD
 * is false; otherwise they go through Display, which sets the window text and image, places and
 * shows the window and restarts the timer.
 */
using System.Drawing;
using System.Windows.Forms;

namespace HkeyTray
{
    /// <summary>
    /// The on-screen display: a borderless, top-most window without a taskbar button that shows one
    /// picture for about two seconds and hides again. Its window text is the picture's name.
    /// </summary>
    public class OsdForm : Form
    {
        /// <summary>
        /// ShowOsd uses each member's name as a resource name, so renaming a member needs a
        /// matching resource entry.
        /// </summary>
        public enum OsdImage
        {
            osd_3g_off,
            osd_3g_on,
            osd_backlight_high,
            osd_backlight_low,
            osd_backlight_off,
            osd_backlight_on,
            osd_battery_off,
            osd_battery_on,
            osd_camera_off,
            osd_camera_on,
            osd_caps_off,
            osd_caps_on,
            osd_combo_off,
            osd_combo_on,
            osd_docking_off,
            osd_docking_on,
            osd_fan_speed_Custom,
            osd_fan_speed_MaxQ,
            osd_fan_speed_auto,
            osd_fan_speed_max,
            osd_flexiaccess_off,
            osd_flexiaccess_on,
            osd_gc_off,
            osd_gc_on,
            osd_gps_off,
            osd_gps_on,
            osd_num_off,
            osd_num_on,
            osd_scr_off,
            osd_scr_on,
            osd_silent_off,
            osd_silent_on,
            osd_touchpad_off,
            osd_touchpad_on
        }

        /// <summary>
        /// In milliseconds, the unit Timer.Interval takes.
        /// </summary>
        private const int ShowTime = 2000;

        private readonly PictureBox picture = new PictureBox();

        private readonly Timer hideTimer = new Timer();

        /// <summary>
        /// While false, nothing is shown.
        /// </summary>
        public bool IsSupportOSD { get; set; }

        public OsdForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            TopMost = true;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.Black;
            ClientSize = new Size(200, 200);
            picture.Dock = DockStyle.Fill;
            picture.SizeMode = PictureBoxSizeMode.Zoom;
            Controls.Add(picture);
            hideTimer.Interval = ShowTime;
            // Stopping on the first tick hides the form once per Display; the next Display starts
            // the timer again.
            hideTimer.Tick += delegate
            {
                hideTimer.Stop();
                Hide();
            };
        }

        /// <summary>
        /// Lets Show put the window on screen without taking focus from the window the user is
        /// working in.
        /// </summary>
        protected override bool ShowWithoutActivation => true;

        public void ShowOsd(OsdImage image)
        {
            if (!IsSupportOSD)
            {
                return;
            }
            // GetObject returns null for a name with no resource, and the window then shows an
            // empty picture.
            Display((Image)Properties.Resources.ResourceManager.GetObject(image.ToString()), image.ToString());
        }

        /// <summary>
        /// The white keyboard's brightness as six bars, level of them lit.
        /// </summary>
        public void ShowWhiteKbfor6(int level)
        {
            if (!IsSupportOSD)
            {
                return;
            }
            Bitmap bars = new Bitmap(ClientSize.Width, ClientSize.Height);
            using (Graphics g = Graphics.FromImage(bars))
            {
                // The width is cut into eighths, and the bars fill eighths 1 to 6 with one empty
                // eighth on each side; at 200 pixels each bar is 21 wide (25 minus a 4-pixel gap)
                // and 66 tall, starting 66 down.
                int barWidth = bars.Width / 8;
                for (int i = 0; i < 6; i++)
                {
                    // Level 0 or less leaves all six dim and 6 or more lights all of them; level 2
                    // lights the two leftmost.
                    Brush brush = i < level ? Brushes.White : Brushes.DimGray;
                    g.FillRectangle(brush, barWidth * (i + 1), bars.Height / 3, barWidth - 4, bars.Height / 3);
                }
            }
            Display(bars, "osd_whitekb_" + level);
        }

        private void Display(Image image, string name)
        {
            Text = name;
            picture.Image = image;
            Rectangle screen = Screen.PrimaryScreen.WorkingArea;
            // For a 1920x1040 working area the 200x200 window lands at (860, 736): (1920-200)/2
            // across, and 1040-200-104 down, so its bottom sits a tenth of the area's height above
            // the area's bottom.
            Location = new Point(screen.Left + (screen.Width - Width) / 2, screen.Bottom - Height - screen.Height / 10);
            Show();
            // Stop before Start resets the count, so a second call within two seconds keeps the
            // window up for a full interval from that call.
            hideTimer.Stop();
            hideTimer.Start();
        }
    }
}
