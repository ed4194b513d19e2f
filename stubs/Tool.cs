// Part of the stand-in for the Windows Runtime off Windows: runs one of Debian's programs
// (tesseract, pdfinfo, pdftoppm, ffprobe, ffmpeg) with bytes on its stdin.
using System.Diagnostics;

namespace Northwind.Redact.Stubs;

internal static class Tool
{
    // The exit code, stdout and stderr; a program that can't be started throws.
    internal static async Task<(int Code, byte[] Output, string Error)> Run(string program, byte[] input, params string[] args)
    {
        var start = new ProcessStartInfo(program)
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var output = new MemoryStream();
        var reading = process.StandardOutput.BaseStream.CopyToAsync(output);
        var error = process.StandardError.ReadToEndAsync();
        // A program may stop reading early, and then the rest of the input is not wanted.
        try { await process.StandardInput.BaseStream.WriteAsync(input); }
        catch (IOException) { }
        process.StandardInput.Close();
        await reading;
        await process.WaitForExitAsync();
        return (process.ExitCode, output.ToArray(), await error);
    }
}
