/*
 * Finds faces in a picture and gives each one an L2-normalised embedding and a quality flag. The
 * picture is unpacked into a tightly packed 24-bit pixel array and scaled into a 640x640 detector
 * tensor. The detector's per-stride outputs are decoded into boxes with five landmarks, and
 * overlapping boxes are pruned. Each remaining face is warped onto a fixed template as a 112x112
 * crop, embedded by the second model, and checked for size, pose and sharpness. Both ONNX sessions
 * are created in the constructor and released in Dispose, and Similarity compares two embeddings.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace FileSyncClient.Services.Faces;

public sealed class FaceEngine : IDisposable
{
    /// <summary>
    /// Side of the square detector input; pictures are only ever scaled down to fit it, never up.
    /// </summary>
    private const int DetectSide = 640;
    /// <summary>
    /// Used twice: Detect drops weaker candidates with it, and FindFaces checks it again for the
    /// Good flag.
    /// </summary>
    private const float MinScore = 0.9f;
    /// <summary>
    /// Intersection-over-union above which Suppress discards the lower-scoring box.
    /// </summary>
    private const float NmsOverlap = 0.3f;

    /// <summary>
    /// Compared with the shorter side of a box, measured in original picture pixels.
    /// </summary>
    private const int MinFacePixels = 56;

    /// <summary>
    /// Threshold on the Laplacian variance returned by Sharpness.
    /// </summary>
    private const double MinSharpness = 60;

    // How far the nose may sit from the midpoint of the eyes, as a fraction of eye distance.
    private const float MaxTurn = 0.35f;

    // ArcFace's canonical five-point template for a 112x112 aligned crop.
    private static readonly (float x, float y)[] Template =
    [
        (38.2946f, 51.6963f), (73.5318f, 51.5014f), (56.0252f, 71.7366f),
        (41.5493f, 92.3655f), (70.7299f, 92.2041f)
    ];

    private readonly InferenceSession _detector;
    private readonly InferenceSession _recognizer;
    /// <summary>
    /// Each model's first declared input name, used to bind the tensor in every Run call.
    /// </summary>
    private readonly string _detectorInput;
    private readonly string _recognizerInput;

    public FaceEngine(string detectorModel, string recognizerModel)
    {
        var options = new SessionOptions { IntraOpNumThreads = 2, LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_ERROR };
        _detector = new InferenceSession(detectorModel, options);
        _recognizer = new InferenceSession(recognizerModel, options);
        _detectorInput = _detector.InputMetadata.Keys.First();
        _recognizerInput = _recognizer.InputMetadata.Keys.First();
    }

    /// <summary>
    /// Unreadable or non-image files give an empty list instead of an exception, since GDI+ reports
    /// bad image data as OutOfMemoryException; other exception types still propagate.
    /// </summary>
    public List<FoundFace> FindFaces(string pictureFile)
    {
        try
        {
            using var bitmap = new Bitmap(pictureFile);
            return FindFaces(bitmap);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or OutOfMemoryException)
        {
            return [];
        }
    }

    /// <summary>
    /// Every detected box is returned, Good or not, with its coordinates as fractions of the
    /// picture size: X 320 in a 1280-wide picture becomes 0.25.
    /// </summary>
    public List<FoundFace> FindFaces(Bitmap picture)
    {
        var (original, w, h) = ReadPixels(picture);
        var boxes = Detect(original, w, h);
        var faces = new List<FoundFace>();

        foreach (var box in boxes)
        {
            // Alignment and embedding run for every box, even one that then fails the quality
            // tests.
            var aligned = Align(original, w, h, box.Landmarks);
            var fingerprint = Embed(aligned);
            bool good = box.Score >= MinScore
                        && Math.Min(box.W, box.H) >= MinFacePixels
                        && FacesCamera(box.Landmarks)
                        && Sharpness(aligned) >= MinSharpness;
            faces.Add(new FoundFace
            {
                X = box.X / w, Y = box.Y / h, W = box.W / w, H = box.H / h,
                Score = box.Score, Fingerprint = fingerprint, Good = good
            });
        }
        return faces;
    }

    private static (byte[] pixels, int w, int h) ReadPixels(Bitmap source)
    {
        // Cloning or converting gives a private 24bpp copy that is disposed here, so the caller's
        // bitmap is never locked.
        using var bitmap = source.PixelFormat == PixelFormat.Format24bppRgb ? (Bitmap)source.Clone() : Convert24(source);
        var rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
        var data = bitmap.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        try
        {
            // Rows are copied one by one because Stride can include padding past Width*3; the
            // buffer keeps GDI's B, G, R byte order.
            var buffer = new byte[bitmap.Width * bitmap.Height * 3];
            for (int y = 0; y < bitmap.Height; y++)
                Marshal.Copy(data.Scan0 + y * data.Stride, buffer, y * bitmap.Width * 3, bitmap.Width * 3);
            return (buffer, bitmap.Width, bitmap.Height);
        }
        finally { bitmap.UnlockBits(data); }
    }

    // Bitmap.LockBits rejects indexed formats; giving a GIF or a paletted PNG white behind
    // transparency keeps it usable for detection.
    private static Bitmap Convert24(Bitmap source)
    {
        // The caller owns the returned bitmap and must dispose it.
        var converted = new Bitmap(source.Width, source.Height, PixelFormat.Format24bppRgb);
        using var g = Graphics.FromImage(converted);
        g.Clear(Color.White);
        g.DrawImage(source, 0, 0, source.Width, source.Height);
        return converted;
    }

    // Bilinear sample, clamped at the border.
    private static float Sample(byte[] px, int w, int h, float x, float y, int channel)
    {
        // Out-of-range coordinates snap to the edge pixel, and x1/y1 are clamped too, so the last
        // row and column never index past the buffer. For x=2.25 the result is 0.75 of pixel 2
        // plus 0.25 of pixel 3.
        x = Math.Clamp(x, 0, w - 1);
        y = Math.Clamp(y, 0, h - 1);
        int x0 = (int)x, y0 = (int)y, x1 = Math.Min(x0 + 1, w - 1), y1 = Math.Min(y0 + 1, h - 1);
        float fx = x - x0, fy = y - y0;
        float p00 = px[(y0 * w + x0) * 3 + channel], p10 = px[(y0 * w + x1) * 3 + channel];
        float p01 = px[(y1 * w + x0) * 3 + channel], p11 = px[(y1 * w + x1) * 3 + channel];
        return (p00 * (1 - fx) + p10 * fx) * (1 - fy) + (p01 * (1 - fx) + p11 * fx) * fy;
    }

    private List<Box> Detect(byte[] px, int w, int h)
    {
        // For 1920x1080, scale = 640/1920, so the picture fills 640x360 and the rest of the
        // zero-initialised tensor stays black. A 300x200 picture keeps scale 1 and sits unscaled
        // in the top-left corner.
        float scale = MathF.Min(1f, DetectSide / (float)Math.Max(w, h));
        var blob = new DenseTensor<float>([1, 3, DetectSide, DetectSide]);
        int plane = DetectSide * DetectSide;
        var data = blob.Buffer.Span;

        // Scaled down to fit 640x640 keeping the aspect ratio, BGR planes, raw byte values.
        int nw = (int)(w * scale), nh = (int)(h * scale);
        for (int y = 0; y < nh; y++)
            for (int x = 0; x < nw; x++)
            {
                // Dividing by scale maps each tensor pixel back to a fractional source position.
                float sampleX = x / scale, sampleY = y / scale;
                for (int c = 0; c < 3; c++)               // plane order: B, G, R
                    data[c * plane + y * DetectSide + x] = Sample(px, w, h, sampleX, sampleY, c);
            }

        using var results = _detector.Run([NamedOnnxValue.CreateFromTensor(_detectorInput, blob)]);

        var boxes = new List<Box>();
        int[] strides = [8, 16, 32];
        for (int s = 0; s < strides.Length; s++)
        {
            int stride = strides[s];
            // Each stride has its own four named outputs, flattened so that index k walks the grid
            // row by row.
            var cls = results.First(r => r.Name == $"cls_{stride}").AsEnumerable<float>().ToArray();
            var obj = results.First(r => r.Name == $"obj_{stride}").AsEnumerable<float>().ToArray();
            var bbox = results.First(r => r.Name == $"bbox_{stride}").AsEnumerable<float>().ToArray();
            var kps = results.First(r => r.Name == $"kps_{stride}").AsEnumerable<float>().ToArray();

            // For stride 8 there are 80 columns, so k splits into a row (cell) and a column (col).
            int cols = DetectSide / stride;
            for (int k = 0; k < cls.Length; k++)
            {
                // Geometric mean of the clamped class and object scores: cls 0.81 with obj 1.0
                // gives 0.9, which just passes.
                float score = MathF.Sqrt(Math.Clamp(cls[k], 0, 1) * Math.Clamp(obj[k], 0, 1));
                if (score < MinScore) continue;

                int cell = k / cols, col = k % cols;
                // The centre is the grid position plus the predicted offset, times the stride, and
                // the size is exp of the raw value times the stride. For stride 16, col 10 and
                // offset 0.5, cx is 168 detector pixels.
                float cx = (col + bbox[k * 4]) * stride;
                float cy = (cell + bbox[k * 4 + 1]) * stride;
                float bw = MathF.Exp(bbox[k * 4 + 2]) * stride;
                float bh = MathF.Exp(bbox[k * 4 + 3]) * stride;

                var landmarks = new (float, float)[5];
                for (int l = 0; l < 5; l++)
                    landmarks[l] = ((kps[k * 10 + l * 2] + col) * stride / scale,
                                    (kps[k * 10 + l * 2 + 1] + cell) * stride / scale);

                // Converts the box from a centre to its top-left corner, in original picture
                // pixels.
                boxes.Add(new Box((cx - bw / 2) / scale, (cy - bh / 2) / scale, bw / scale, bh / scale, score, landmarks));
            }
        }
        return Suppress(boxes);
    }

    private static List<Box> Suppress(List<Box> boxes)
    {
        var kept = new List<Box>();
        // This is greedy: the highest score goes first, and a box survives only if its overlap
        // with every kept box is at most 0.3, so an exact duplicate, with IoU 1, is dropped.
        foreach (var box in boxes.OrderByDescending(b => b.Score))
            if (kept.All(k => Overlap(k, box) <= NmsOverlap)) kept.Add(box);
        return kept;
    }

    private static float Overlap(Box a, Box b)
    {
        // Two 10x10 boxes offset 5 pixels in x share 50 of 150, giving 0.33, which exceeds 0.3.
        float ix = Math.Min(a.X + a.W, b.X + b.W) - Math.Max(a.X, b.X);
        float iy = Math.Min(a.Y + a.H, b.Y + b.H) - Math.Max(a.Y, b.Y);
        if (ix <= 0 || iy <= 0) return 0;
        float inter = ix * iy;
        return inter / (a.W * a.H + b.W * b.H - inter);
    }

    // Least-squares similarity transform, as cv::estimateAffinePartial2D does.
    private static byte[] Align(byte[] px, int w, int h, (float x, float y)[] marks)
    {
        // Subtracting both centroids leaves only the rotation and scale to fit.
        float mx = marks.Average(m => m.x), my = marks.Average(m => m.y);
        float tx = Template.Average(t => t.x), ty = Template.Average(t => t.y);
        double num = 0, den = 0, sn = 0;
        for (int i = 0; i < 5; i++)
        {
            double ax = marks[i].x - mx, ay = marks[i].y - my, bx = Template[i].x - tx, by = Template[i].y - ty;
            num += ax * bx + ay * by;
            den += ax * by - ay * bx;
            sn += ax * ax + ay * ay;
        }
        // Keeps the division finite when all five landmarks coincide.
        if (sn < 1e-6) sn = 1e-6;
        // a and b are the scale times the cosine and sine of the landmark-to-template rotation,
        // and determinant is the squared scale, so dividing by it inverts that map.
        double a = num / sn, b = den / sn, determinant = a * a + b * b;

        var aligned = new byte[112 * 112 * 3];
        for (int y = 0; y < 112; y++)
            for (int x = 0; x < 112; x++)
            {
                // Each crop pixel is mapped backwards into the picture and sampled bilinearly.
                // When the marks equal the template, a=1, b=0 and sx=x.
                double dx = x - tx, dy = y - ty;
                double sx = (a * dx + b * dy) / determinant + mx;
                double sy = (-b * dx + a * dy) / determinant + my;
                for (int c = 0; c < 3; c++)
                    aligned[(y * 112 + x) * 3 + c] = (byte)Math.Clamp(Sample(px, w, h, (float)sx, (float)sy, c), 0, 255);
            }
        return aligned;
    }

    // The aligned crop is published as float R, G, B planes, and the result is L2-normalised.
    private float[] Embed(byte[] aligned)
    {
        var blob = new DenseTensor<float>([1, 3, 112, 112]);
        var data = blob.Buffer.Span;
        for (int i = 0; i < 112 * 112; i++)
        {
            // The buffer stores B, G, R, so offset 2 feeds the first plane; values stay as raw
            // 0-255 bytes.
            data[i] = aligned[i * 3 + 2];
            data[112 * 112 + i] = aligned[i * 3 + 1];
            data[2 * 112 * 112 + i] = aligned[i * 3];
        }
        using var results = _recognizer.Run([NamedOnnxValue.CreateFromTensor(_recognizerInput, blob)]);
        var vector = results.First().AsEnumerable<float>().ToArray();
        double sum = 0;
        foreach (var v in vector) sum += v * v;
        float norm = (float)Math.Sqrt(sum);
        // A near-zero vector is returned as is rather than divided.
        if (norm > 1e-6f) for (int i = 0; i < vector.Length; i++) vector[i] /= norm;
        return vector;
    }

    // A profile-turned face cannot match a frontal portrait, so it is not certified.
    private static bool FacesCamera((float x, float y)[] m)
    {
        // In template order, points 0 and 1 are the eyes and 2 is the nose. With eyes at x 40 and
        // 80 the gap is 40; a nose at 72 gives 12/40 = 0.3 and passes, while 76 gives 0.4 and
        // fails.
        float eyeGap = MathF.Sqrt((m[1].x - m[0].x) * (m[1].x - m[0].x) + (m[1].y - m[0].y) * (m[1].y - m[0].y));
        if (eyeGap < 1f) return false;
        return MathF.Abs(m[2].x - (m[0].x + m[1].x) / 2f) / eyeGap <= MaxTurn;
    }

    // Variance of the crop's Laplacian: edges rise, out-of-focus faces stay flat.
    private static double Sharpness(byte[] aligned)
    {
        const int side = 112;
        var grey = new double[side * side];
        for (int i = 0; i < grey.Length; i++)
            grey[i] = 0.114 * aligned[i * 3] + 0.587 * aligned[i * 3 + 1] + 0.299 * aligned[i * 3 + 2];
        double sum = 0, sumSq = 0;
        int n = 0;
        // Border pixels are skipped, so n is 110*110 = 12100.
        for (int y = 1; y < side - 1; y++)
            for (int x = 1; x < side - 1; x++)
            {
                double lap = grey[y * side + x - 1] + grey[y * side + x + 1] + grey[(y - 1) * side + x]
                             + grey[(y + 1) * side + x] - 4 * grey[y * side + x];
                sum += lap; sumSq += lap * lap; n++;
            }
        double mean = sum / n;
        // Variance as the mean of squares minus the squared mean.
        return sumSq / n - mean * mean;
    }

    /// <summary>
    /// Embed normalises its vectors, so this dot product is their cosine similarity; vectors of
    /// different lengths are compared over the shorter one.
    /// </summary>
    public static float Similarity(float[] a, float[] b)
    {
        double s = 0;
        for (int i = 0; i < Math.Min(a.Length, b.Length); i++) s += a[i] * b[i];
        return (float)s;
    }

    /// <summary>
    /// The engine is unusable after this, because both sessions are released.
    /// </summary>
    public void Dispose()
    {
        _detector.Dispose();
        _recognizer.Dispose();
    }

    /// <summary>
    /// Coordinates and landmarks are in original picture pixels; FindFaces turns only the box into
    /// fractions.
    /// </summary>
    private sealed record Box(float X, float Y, float W, float H, float Score, (float x, float y)[] Landmarks);
}
