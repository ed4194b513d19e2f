using System.Text.Json;

namespace Northwind.Redact;

// The filter's start: one command a run, its result as JSON or text on stdout.
internal static class Program
{
    private const string Usage = "usage: read FILE | redact FILE BOXES OUT | text FILE | wav SOURCE DEST";

    internal static async Task<int> Main(string[] args)
    {
        try
        {
            switch (args)
            {
                case ["read", var file]:
                    var data = await File.ReadAllBytesAsync(file);
                    Console.WriteLine(JsonSerializer.Serialize(IsPdf(file) ? await Pdf.Read(data) : await Images.Read(data)));
                    return 0;
                case ["redact", var file, var boxes, var output]:
                    var bytes = await File.ReadAllBytesAsync(file);
                    var cover = JsonSerializer.Deserialize<List<List<Box>>>(await File.ReadAllTextAsync(boxes)) ?? [];
                    var done = IsPdf(file) ? await Pdf.Redact(bytes, cover) : await Images.Redact(bytes, cover);
                    await File.WriteAllBytesAsync(output, done.Bytes);
                    Console.WriteLine(JsonSerializer.Serialize(new { done.Format, done.MediaType, done.Changed }));
                    return 0;
                case ["text", var file]:
                    Console.Write(Documents.Text(await File.ReadAllBytesAsync(file), Path.GetExtension(file).TrimStart('.').ToLowerInvariant()));
                    return 0;
                case ["wav", var source, var destination]:
                    await Audio.ToWav(source, destination);
                    return 0;
            }
        }
        catch (Exception e) when (e is Failure or IOException or UnauthorizedAccessException or JsonException)
        {
            Console.Error.WriteLine(e.Message.ReplaceLineEndings(" "));
            return 1;
        }
        Console.Error.WriteLine(Usage);
        return 2;
    }

    private static bool IsPdf(string file) => file.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);
}
