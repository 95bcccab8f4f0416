/*
 * Keeps an ordered list of launcher slides and tracks which one is shown. It writes the current
 * slide's title, subtitle and counter into WinForms labels, and loads slide images from a disk
 * cache or over HTTP. Init wires the controls and SetSlides replaces the list and resets the
 * position. After that, LoadSlides, NextSlide or PreviousSlide refresh the labels through
 * ApplyCurrentSlide. _sync guards the list, the index and the current image, and the manager owns
 * the loaded image, disposing it when it is replaced or in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace IXNORIA.Services
{
    /// <summary>
    /// CacheFileName is used only when it stays inside the cache directory; otherwise
    /// GetLocalCachePath builds a name from ImageUrl.
    /// </summary>
    public sealed class LauncherSlide
    {
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string ImageUrl { get; set; }
        public string CacheFileName { get; set; }
    }

    public class SlideCarouselManager : IDisposable
    {
        private readonly List<LauncherSlide> _slides = new List<LauncherSlide>();
        private readonly string _cacheDir;
        private readonly HttpClient _httpClient;
        private int _currentIndex;
        private readonly object _sync = new object();

        private Image _currentImage;
        private Control _sliderPanel;
        private Label _lblTitle;
        private Label _lblSubtitle;
        private Label _lblCounter;
        private Action<int> _onSlideChanged;

        /// <summary>
        /// Without customCacheDir, the cache lives under the user's local application data folder.
        /// A failure to create the directory is ignored: cache reads then find nothing and fall
        /// back to downloading, and cache writes are skipped.
        /// </summary>
        public SlideCarouselManager(HttpClient httpClient = null, string customCacheDir = null)
        {
            _httpClient = httpClient;
            if (!string.IsNullOrWhiteSpace(customCacheDir))
            {
                _cacheDir = customCacheDir;
            }
            else
            {
                _cacheDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Dalvovex", "SampLauncher", "LauncherCache", "Slides");
            }

            try
            {
                if (!Directory.Exists(_cacheDir))
                {
                    Directory.CreateDirectory(_cacheDir);
                }
            }
            catch { }
        }

        public IReadOnlyList<LauncherSlide> Slides => _slides.AsReadOnly();
        public int CurrentIndex => _currentIndex;
        public int Count => _slides.Count;

        public int SlideCount => _slides.Count;
        public int CurrentSlideIndex => _currentIndex;
        public Image CurrentSlideImage => _currentImage;

        /// <summary>
        /// Returns null instead of throwing when there are no slides or the index is out of range.
        /// </summary>
        public LauncherSlide CurrentSlide
        {
            get
            {
                lock (_sync)
                {
                    if (_slides.Count == 0 || _currentIndex < 0 || _currentIndex >= _slides.Count)
                        return null;
                    return _slides[_currentIndex];
                }
            }
        }

        /// <summary>
        /// Any of these controls may be null, and ApplyCurrentSlide skips the null ones; the labels
        /// only update after Init has supplied them.
        /// </summary>
        public void Init(Control sliderPanel, Label lblTitle, Label lblSubtitle, Label lblCounter, Action<int> onSlideChanged = null)
        {
            _sliderPanel = sliderPanel;
            _lblTitle = lblTitle;
            _lblSubtitle = lblSubtitle;
            _lblCounter = lblCounter;
            _onSlideChanged = onSlideChanged;
        }

        /// <summary>
        /// With no slides, it paints the panel a dark fallback color and leaves the labels
        /// unchanged.
        /// </summary>
        public void LoadSlides()
        {
            lock (_sync)
            {
                if (_slides.Count == 0)
                {
                    if (_sliderPanel != null)
                    {
                        _sliderPanel.BackColor = Color.FromArgb(12, 10, 33);
                        _sliderPanel.Invalidate();
                    }
                    return;
                }
                ApplyCurrentSlide();
            }
        }

        /// <summary>
        /// Does not refresh the labels, so LoadSlides must be called afterwards to show the first
        /// slide. A null sequence leaves the list empty.
        /// </summary>
        public void SetSlides(IEnumerable<LauncherSlide> slides)
        {
            lock (_sync)
            {
                _slides.Clear();
                if (slides != null)
                {
                    _slides.AddRange(slides);
                }
                _currentIndex = 0;
            }
        }

        public LauncherSlide NextSlide()
        {
            lock (_sync)
            {
                if (_slides.Count == 0) return null;
                // Wraps around: with 5 slides, index 4 moves to 0.
                _currentIndex = (_currentIndex + 1) % _slides.Count;
                ApplyCurrentSlide();
                return _slides[_currentIndex];
            }
        }

        public LauncherSlide PreviousSlide()
        {
            lock (_sync)
            {
                if (_slides.Count == 0) return null;
                // Adding Count keeps the value non-negative: from index 0 with 5 slides, (0 - 1 +
                // 5) % 5 = 4.
                _currentIndex = (_currentIndex - 1 + _slides.Count) % _slides.Count;
                ApplyCurrentSlide();
                return _slides[_currentIndex];
            }
        }

        /// <summary>
        /// Always called with _sync already held. CurrentSlide takes the same lock again, which
        /// works because .NET monitors are re-entrant on the same thread. The _onSlideChanged
        /// callback also runs while the lock is held.
        /// </summary>
        private void ApplyCurrentSlide()
        {
            if (_slides.Count == 0)
            {
                return;
            }

            var slide = CurrentSlide;
            if (slide != null)
            {
                if (_lblTitle != null) _lblTitle.Text = string.IsNullOrWhiteSpace(slide.Title) ? "SOUL OF GTA" : slide.Title;
                if (_lblSubtitle != null) _lblSubtitle.Text = string.IsNullOrWhiteSpace(slide.Subtitle) ? "NOT ONLY ALIVE" : slide.Subtitle;
                // A two-digit, zero-padded counter: index 0 of 5 slides shows "01 / 05".
                if (_lblCounter != null) _lblCounter.Text = (_currentIndex + 1).ToString("D2") + " / " + _slides.Count.ToString("D2");
                _onSlideChanged?.Invoke(_currentIndex);
                _sliderPanel?.Invalidate();
            }
        }

        /// <summary>
        /// Tries the disk cache first, and if the file is missing, corrupt or locked, falls back to
        /// downloading, caching the bytes and decoding them. Returns null when nothing could be
        /// loaded. The returned image is the shared current image, disposed by the next load or by
        /// Dispose.
        /// </summary>
        public async Task<Image> LoadSlideImageAsync(LauncherSlide slide)
        {
            if (slide == null) return null;

            string cachePath = GetLocalCachePath(slide);
            if (File.Exists(cachePath))
            {
                try
                {
                    using (var fs = new FileStream(cachePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        var img = Image.FromStream(fs);
                        // Copying into a new Bitmap detaches the image from the stream, which GDI+
                        // otherwise needs kept open, so the file can be closed and the temporary
                        // image disposed.
                        SetCurrentImage(new Bitmap(img));
                        img.Dispose();
                        return _currentImage;
                    }
                }
                catch { }
            }

            if (_httpClient != null && !string.IsNullOrWhiteSpace(slide.ImageUrl))
            {
                try
                {
                    // Because of ConfigureAwait(false), the code after the download, including
                    // SetCurrentImage, may run off the UI thread.
                    var bytes = await _httpClient.GetByteArrayAsync(slide.ImageUrl).ConfigureAwait(false);
                    if (bytes != null && bytes.Length > 0)
                    {
                        try
                        {
                            // Caching is best effort: if the write fails, the downloaded image is
                            // still decoded and returned.
                            File.WriteAllBytes(cachePath, bytes);
                        }
                        catch { }

                        using (var ms = new MemoryStream(bytes))
                        {
                            var img = Image.FromStream(ms);
                            SetCurrentImage(new Bitmap(img));
                            img.Dispose();
                            return _currentImage;
                        }
                    }
                }
                catch { }
            }

            return null;
        }

        /// <summary>
        /// A CacheFileName such as "..\x.jpg" resolves outside the cache, so it is replaced by
        /// "slide_" plus the absolute hash code of ImageUrl and ".jpg". A null slide gives an empty
        /// string.
        /// </summary>
        public string GetLocalCachePath(LauncherSlide slide)
        {
            if (slide == null) return string.Empty;
            string fileName = slide.CacheFileName;
            if (string.IsNullOrWhiteSpace(fileName) || !IsInsideCacheDir(Path.Combine(_cacheDir, fileName)))
            {
                fileName = "slide_" + Math.Abs((slide.ImageUrl ?? string.Empty).GetHashCode()).ToString() + ".jpg";
            }
            return Path.Combine(_cacheDir, fileName);
        }

        private bool IsInsideCacheDir(string path)
        {
            try
            {
                // The trailing separator stops a sibling folder such as "Slides2" from passing the
                // prefix test against "Slides"; the test ignores case, and a path that cannot be
                // resolved counts as outside.
                string baseDir = Path.GetFullPath(_cacheDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(path);
                return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Disposes the previous image before storing the new one.
        /// </summary>
        private void SetCurrentImage(Image img)
        {
            lock(_sync)
            {
                _currentImage?.Dispose();
                _currentImage = img;
            }
        }

        /// <summary>
        /// Releases only the current image; the injected HttpClient is not disposed here.
        /// </summary>
        public void Dispose()
        {
            lock (_sync)
            {
                _currentImage?.Dispose();
                _currentImage = null;
            }
        }
    }
}
