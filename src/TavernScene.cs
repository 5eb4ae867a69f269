/*
 * Loads a fixed 1200x900 tavern scene from a directory's scene.json, checks it against its
 * background image and sprite sheet, and paints it stretched to the control's size: the backdrop,
 * then the sprite layers, then pulsing lights with sparks, then ember regions. A Windows Forms
 * timer only invalidates the control, while a Stopwatch supplies the animation clock, so every
 * frame is computed from elapsed milliseconds. A scene must load before SetRunning will start the
 * clock, and OnPaint draws nothing until then. The control owns both bitmaps and disposes them
 * when a new scene replaces them or the control is disposed.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CyvaTor
{
    sealed class TavernScene : Control
    {
        /// <summary>
        /// Stays null until a LoadScene call passes every check; OnPaint and SetRunning test it.
        /// </summary>
        TavernSceneDefinition scene;
        Bitmap backdrop;
        Bitmap atlas;
        readonly Timer timer = new Timer();
        readonly Stopwatch elapsed = new Stopwatch();
        /// <summary>
        /// When zero or more, OnPaint uses this fixed time instead of the stopwatch, and SetRunning
        /// will not start; -1 means live animation.
        /// </summary>
        public long PreviewTime = -1;

        public TavernScene()
        {
            // The whole picture is repainted about every 50 ms, so double buffering avoids
            // flicker, and ResizeRedraw repaints everything because drawing scales with the
            // control's size.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.FromArgb(19, 23, 25);
            timer.Interval = 50;
            // Ticks only request a repaint; the drawn frame comes from the stopwatch, so late or
            // missed ticks do not slow the animation.
            timer.Tick += (sender, arguments) => Invalidate();
        }

        /// <summary>
        /// Copies the decoded image into a new Bitmap so the file stream can close, because a GDI+
        /// image read from a stream needs that stream for its lifetime.
        /// </summary>
        static Bitmap ReadBitmap(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var image = Image.FromStream(stream)) return new Bitmap(image);
        }

        /// <summary>
        /// A missing scene.json returns quietly and keeps the current scene; a bad one throws, and
        /// the current scene stays as it was, because fields are only replaced after every check
        /// passes.
        /// </summary>
        public void LoadScene(string directory)
        {
            string definition = Path.Combine(directory, "scene.json");
            if (!File.Exists(definition)) return;
            // The finally block uses transferred to dispose the new bitmaps only when they never
            // became the control's own.
            Bitmap newBackdrop = null, newAtlas = null; bool transferred = false;
            try
            {
                var value = new JavaScriptSerializer().Deserialize<TavernSceneDefinition>(File.ReadAllText(definition));
                if (value == null || value.width != 1200 || value.height != 900) throw new InvalidDataException("Tavern scene must be 1200x900.");
                // Both images are read before the layer checks, so frame rectangles can be tested
                // against the atlas size.
                newBackdrop = ReadBitmap(LauncherConfig.SafeLocalPath(directory, value.background));
                newAtlas = ReadBitmap(LauncherConfig.SafeLocalPath(directory, value.atlas));
                if (newBackdrop.Width != value.width || newBackdrop.Height != value.height) throw new InvalidDataException("Tavern background dimensions mismatch.");
                if (value.layers == null || value.layers.Length > 64) throw new InvalidDataException("Invalid tavern layers.");
                if (value.lights != null)
                {
                    if (value.lights.Length > 32) throw new InvalidDataException("Too many tavern lights.");
                    // Capping strength at 0.3 limits the glow alpha to 76 of 255.
                    foreach (var light in value.lights)
                        if (light == null || light.radius < 1 || light.radius > 100 ||
                            light.x < 0 || light.y < 0 || light.x >= value.width || light.y >= value.height ||
                            double.IsNaN(light.strength) || light.strength < 0 || light.strength > 0.3) throw new InvalidDataException("Invalid tavern light.");
                }
                if (value.embers != null)
                {
                    if (value.embers.Length > 16) throw new InvalidDataException("Too many tavern ember regions.");
                    foreach (var ember in value.embers)
                        if (ember == null || ember.width < 1 || ember.height < 1 ||
                            ember.width > 150 || ember.height > 150 || ember.x < 0 || ember.y < 0 ||
                            ember.x >= value.width || ember.y >= value.height) throw new InvalidDataException("Invalid tavern ember region.");
                }
                foreach (var layer in value.layers)
                {
                    // A frameMs of at least 50 also keeps the frame-index division in OnPaint from
                    // dividing by zero.
                    if (layer == null || layer.frameMs < 50 || layer.frames == null || layer.frames.Length == 0) throw new InvalidDataException("Invalid tavern animation frames.");
                    // Forward and reverse frames go through the same bounds check.
                    var checkedFrames = new System.Collections.Generic.List<int[]>(layer.frames);
                    if (layer.reverseFrames != null) checkedFrames.AddRange(layer.reverseFrames);
                    // The draw size must be either both zero, meaning each frame's own size, or
                    // both positive.
                    if (layer.drawWidth < 0 || layer.drawHeight < 0 || (layer.drawWidth == 0) != (layer.drawHeight == 0) ||
                        layer.drawWidth > value.width || layer.drawHeight > value.height) throw new InvalidDataException("Invalid tavern sprite size.");
                    if (layer.reverseFrames != null && layer.reverseFrames.Length == 0) throw new InvalidDataException("Empty reverse frames.");
                    // The long casts keep x plus width from overflowing int before the comparison.
                    foreach (var frame in checkedFrames)
                        if (frame == null || frame.Length != 4 || frame[0] < 0 || frame[1] < 0 || frame[2] <= 0 || frame[3] <= 0 ||
                            (long)frame[0] + frame[2] > newAtlas.Width || (long)frame[1] + frame[3] > newAtlas.Height) throw new InvalidDataException("Tavern frame outside atlas.");
                    if (layer.path != null)
                    {
                        // A travelMs of at least 1000 keeps the 2 * travelMs modulus in Position
                        // and OnPaint nonzero; layers without a path skip both uses.
                        if (layer.path.Length < 2 || layer.travelMs < 1000) throw new InvalidDataException("Invalid tavern path duration.");
                        foreach (var point in layer.path)
                            if (point == null || point.Length != 2 || point[0] < 0 || point[1] < 0 ||
                                point[0] >= value.width || point[1] >= value.height) throw new InvalidDataException("Invalid tavern path point.");
                    }
                }
                // Old bitmaps are released only after the new scene has passed every check.
                if (backdrop != null) backdrop.Dispose();
                if (atlas != null) atlas.Dispose();
                scene = value; backdrop = newBackdrop; atlas = newAtlas;
                transferred = true;
                Invalidate();
            }
            finally
            {
                if (!transferred)
                {
                    if (newBackdrop != null) newBackdrop.Dispose();
                    if (newAtlas != null) newAtlas.Dispose();
                }
            }
        }

        /// <summary>
        /// Stopwatch.Start resumes rather than resets, so after a pause the animation continues
        /// from where it stopped.
        /// </summary>
        public void SetRunning(bool running)
        {
            if (running && scene != null && PreviewTime < 0)
            {
                elapsed.Start();
                timer.Start();
            }
            else
            {
                elapsed.Stop();
                timer.Stop();
            }
        }

        /// <summary>
        /// Moves the sprite forward along the path and back again, at constant speed by distance.
        /// Example: travelMs 2000 at 3000 ms gives 3000 % 4000 / 2000 = 1.5, folded to 0.5; for the
        /// path (0,0),(30,40),(30,100), with segments 50 and 60, 55 of 110 lands 5 into the second
        /// segment at (30,45).
        /// </summary>
        internal static PointF Position(TavernLayer layer, long milliseconds)
        {
            if (layer.path == null) return new PointF(layer.x, layer.y);
            double phase = (milliseconds % (2L * layer.travelMs)) / (double)layer.travelMs;
            if (phase > 1) phase = 2 - phase;
            double total = 0;
            for (int index = 1; index < layer.path.Length; index++) total += Distance(layer.path[index - 1], layer.path[index]);
            double remaining = total * phase;
            for (int index = 1; index < layer.path.Length; index++)
            {
                int[] a = layer.path[index - 1], b = layer.path[index];
                double segment = Distance(a, b);
                // Zero-length segments are skipped, which avoids dividing by zero.
                if (remaining <= segment && segment > 0) return new PointF((float)(a[0] + (b[0] - a[0]) * remaining / segment),
                    (float)(a[1] + (b[1] - a[1]) * remaining / segment));
                remaining -= segment;
            }
            // This is reached when rounding leaves remaining slightly past the total, or when
            // every segment has zero length.
            int[] last = layer.path[layer.path.Length - 1];
            return new PointF(last[0], last[1]);
        }

        static double Distance(int[] a, int[] b)
        {
            double x = b[0] - a[0], y = b[1] - a[1];
            return Math.Sqrt(x * x + y * y);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (scene == null) return;
            var graphics = e.Graphics;
            // Nearest-neighbour sampling keeps scaled sprites sharp-edged instead of blurred.
            graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            graphics.PixelOffsetMode = PixelOffsetMode.Half;
            // All later drawing uses scene units, which are stretched to fill the control without
            // keeping the aspect ratio.
            graphics.ScaleTransform(Width / (float)scene.width, Height / (float)scene.height);
            graphics.DrawImage(backdrop, new Rectangle(0, 0, scene.width, scene.height));
            long now = PreviewTime >= 0 ? PreviewTime : elapsed.ElapsedMilliseconds;
            foreach (var layer in scene.layers)
            {
                int[][] activeFrames = layer.frames;
                // Reverse frames show during the return half of each round trip, the half that
                // Position folds back.
                if (layer.path != null && layer.reverseFrames != null && now % (2L * layer.travelMs) >= layer.travelMs)
                    activeFrames = layer.reverseFrames;
                // Example: frameMs 100, four frames, at 1250 ms gives 12 % 4 = 0, the first frame.
                int[] frame = activeFrames[(int)((now / layer.frameMs) % activeFrames.Length)];
                PointF position = Position(layer, now);
                graphics.DrawImage(atlas, new Rectangle((int)Math.Round(position.X), (int)Math.Round(position.Y),
                    layer.drawWidth > 0 ? layer.drawWidth : frame[2], layer.drawHeight > 0 ? layer.drawHeight : frame[3]),
                    frame[0], frame[1], frame[2], frame[3], GraphicsUnit.Pixel);
            }
            if (scene.lights != null)
            {
                foreach (var light in scene.lights)
                {
                    // A strength of zero, which passes validation, is drawn at 0.05.
                    double strength = light.strength > 0 ? light.strength : 0.05;
                    // Alpha swings between 65% and 100% of 255 times strength, offset by x so
                    // lights pulse out of step; at strength 0.3 it ranges from 49 to 76.
                    int alpha = (int)(255.0 * strength * (0.65 + 0.35 * Math.Sin(now / 173.0 + light.x)));
                    using (var glow = new SolidBrush(Color.FromArgb(alpha, 255, 169, 50)))
                        graphics.FillEllipse(glow, light.x - light.radius, light.y - light.radius, light.radius * 2, light.radius * 2);
                    if (light.sparks)
                        for (int index = 0; index < 3; index++)
                        {
                            // Three sparks start 611 ms apart on an 1800 ms cycle; each rises 1.5
                            // radii and fades from alpha 90 to 0 as age goes from 0 to 1.
                            double age = (now + index * 611L) % 1800L / 1800.0;
                            using (var spark = new SolidBrush(Color.FromArgb((int)(90 * (1 - age)), 255, 203, 90)))
                                graphics.FillRectangle(spark, light.x + (float)(Math.Sin(index * 3 + age * 5) * light.radius / 3),
                                    light.y - (float)(age * light.radius * 1.5), 2, 2);
                        }
                }
            }
            if (scene.embers != null)
            {
                foreach (var region in scene.embers)
                {
                    for (int index = 0; index < 5; index++)
                    {
                        // Five embers per region start 397 ms apart on a 2200 ms cycle, rising the
                        // region's full height from y and swaying up to half its width either side
                        // of x.
                        double age = (now + index * 397L) % 2200L / 2200.0;
                        using (var ember = new SolidBrush(Color.FromArgb((int)(130 * (1 - age)), 255, 205, 80)))
                            graphics.FillRectangle(ember, region.x + (float)(Math.Sin(index * 2 + age * 3) * region.width / 2),
                                region.y - (float)(age * region.height), 2, 2);
                    }
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Managed resources are released only on an explicit dispose, not from a finalizer.
            if (disposing)
            {
                timer.Dispose();
                elapsed.Stop();
                if (backdrop != null) backdrop.Dispose();
                if (atlas != null) atlas.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
