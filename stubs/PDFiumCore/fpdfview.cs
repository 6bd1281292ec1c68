/*
 * Stand-in for the PDFiumCore binding (not served by any registry here). It binds, by P/Invoke,
 * only the fpdfview functions that PdfPrintService calls to the native libpdfium.so from the
 * bblanchon.PDFium.Linux package, which the project file copies next to the program. Handles are
 * wrapped in small classes, and a null handle comes back as null.
 */
using System;
using System.Runtime.InteropServices;

namespace PDFiumCore;

public sealed class FpdfDocumentT
{
    internal FpdfDocumentT(IntPtr handle) => Handle = handle;
    internal IntPtr Handle { get; }
}

public sealed class FpdfPageT
{
    internal FpdfPageT(IntPtr handle) => Handle = handle;
    internal IntPtr Handle { get; }
}

public sealed class FpdfBitmapT
{
    internal FpdfBitmapT(IntPtr handle) => Handle = handle;
    internal IntPtr Handle { get; }
}

/// <summary>FS_MATRIX: the transform a, b, c, d, e, f.</summary>
public sealed class FS_MATRIX_ : IDisposable
{
    public float A { get; set; }
    public float B { get; set; }
    public float C { get; set; }
    public float D { get; set; }
    public float E { get; set; }
    public float F { get; set; }

    /// <summary>
    /// Dispose does nothing in this stub, because the six values live in managed properties and are
    /// copied into a native struct only for the render call. In PDFiumCore this wrapper holds
    /// native memory that Dispose frees.
    /// </summary>
    public void Dispose()
    {
    }
}

/// <summary>FS_RECTF: left, top, right, bottom.</summary>
public sealed class FS_RECTF_ : IDisposable
{
    public float Left { get; set; }
    public float Top { get; set; }
    public float Right { get; set; }
    public float Bottom { get; set; }

    /// <summary>
    /// This Dispose is also empty here, whereas PDFiumCore frees the native rectangle.
    /// </summary>
    public void Dispose()
    {
    }
}

public static class fpdfview
{
    private const string Library = "pdfium";

    [StructLayout(LayoutKind.Sequential)]
    private struct Matrix
    {
        public float A, B, C, D, E, F;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RectF
    {
        public float Left, Top, Right, Bottom;
    }

    public static void FPDF_InitLibrary() => NativeMethods.FPDF_InitLibrary();

    public static void FPDF_DestroyLibrary() => NativeMethods.FPDF_DestroyLibrary();

    public static FpdfDocumentT? FPDF_LoadDocument(string filePath, string? password)
    {
        IntPtr handle = NativeMethods.FPDF_LoadDocument(filePath, password);
        return handle == IntPtr.Zero ? null : new FpdfDocumentT(handle);
    }

    public static int FPDF_GetPageCount(FpdfDocumentT document) => NativeMethods.FPDF_GetPageCount(document.Handle);

    public static void FPDF_CloseDocument(FpdfDocumentT document) => NativeMethods.FPDF_CloseDocument(document.Handle);

    public static FpdfPageT? FPDF_LoadPage(FpdfDocumentT document, int pageIndex)
    {
        IntPtr handle = NativeMethods.FPDF_LoadPage(document.Handle, pageIndex);
        return handle == IntPtr.Zero ? null : new FpdfPageT(handle);
    }

    public static void FPDF_ClosePage(FpdfPageT page) => NativeMethods.FPDF_ClosePage(page.Handle);

    public static int FPDF_GetPageSizeByIndex(FpdfDocumentT document, int pageIndex, ref double width, ref double height)
        => NativeMethods.FPDF_GetPageSizeByIndex(document.Handle, pageIndex, out width, out height);

    public static FpdfBitmapT? FPDFBitmapCreateEx(int width, int height, int format, IntPtr firstScan, int stride)
    {
        IntPtr handle = NativeMethods.FPDFBitmap_CreateEx(width, height, format, firstScan, stride);
        return handle == IntPtr.Zero ? null : new FpdfBitmapT(handle);
    }

    public static int FPDFBitmapFillRect(FpdfBitmapT bitmap, int left, int top, int width, int height, uint color)
        => NativeMethods.FPDFBitmap_FillRect(bitmap.Handle, left, top, width, height, color);

    public static void FPDF_RenderPageBitmapWithMatrix(FpdfBitmapT bitmap, FpdfPageT page, FS_MATRIX_ matrix, FS_RECTF_ clipping, int flags)
    {
        Matrix nativeMatrix = new() { A = matrix.A, B = matrix.B, C = matrix.C, D = matrix.D, E = matrix.E, F = matrix.F };
        RectF nativeClip = new() { Left = clipping.Left, Top = clipping.Top, Right = clipping.Right, Bottom = clipping.Bottom };
        NativeMethods.FPDF_RenderPageBitmapWithMatrix(bitmap.Handle, page.Handle, ref nativeMatrix, ref nativeClip, flags);
    }

    public static IntPtr FPDFBitmapGetBuffer(FpdfBitmapT bitmap) => NativeMethods.FPDFBitmap_GetBuffer(bitmap.Handle);

    public static int FPDFBitmapGetStride(FpdfBitmapT bitmap) => NativeMethods.FPDFBitmap_GetStride(bitmap.Handle);

    public static void FPDFBitmapDestroy(FpdfBitmapT bitmap) => NativeMethods.FPDFBitmap_Destroy(bitmap.Handle);

    private static class NativeMethods
    {
        [DllImport(Library)]
        public static extern void FPDF_InitLibrary();

        [DllImport(Library)]
        public static extern void FPDF_DestroyLibrary();

        // PDFium takes the path as UTF-8, which is how LPStr is marshalled on Linux.
        [DllImport(Library)]
        public static extern IntPtr FPDF_LoadDocument([MarshalAs(UnmanagedType.LPStr)] string filePath, [MarshalAs(UnmanagedType.LPStr)] string? password);

        [DllImport(Library)]
        public static extern int FPDF_GetPageCount(IntPtr document);

        [DllImport(Library)]
        public static extern void FPDF_CloseDocument(IntPtr document);

        [DllImport(Library)]
        public static extern IntPtr FPDF_LoadPage(IntPtr document, int pageIndex);

        [DllImport(Library)]
        public static extern void FPDF_ClosePage(IntPtr page);

        [DllImport(Library)]
        public static extern int FPDF_GetPageSizeByIndex(IntPtr document, int pageIndex, out double width, out double height);

        [DllImport(Library)]
        public static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format, IntPtr firstScan, int stride);

        [DllImport(Library)]
        public static extern int FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);

        [DllImport(Library)]
        public static extern void FPDF_RenderPageBitmapWithMatrix(IntPtr bitmap, IntPtr page, ref Matrix matrix, ref RectF clipping, int flags);

        [DllImport(Library)]
        public static extern IntPtr FPDFBitmap_GetBuffer(IntPtr bitmap);

        [DllImport(Library)]
        public static extern int FPDFBitmap_GetStride(IntPtr bitmap);

        [DllImport(Library)]
        public static extern void FPDFBitmap_Destroy(IntPtr bitmap);
    }
}
