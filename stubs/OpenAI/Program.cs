// A stand-in for OpenAI's API, for local runs: the routes of OpenAIStub, with speech recognized by
// pocketsphinx (English model) and English-to-Spanish translation by apertium, both Debian packages.
//   dotnet run --project stubs/OpenAI -- --urls http://127.0.0.1:8080 --key <key>
using System.Diagnostics;
using ObreZa.Stubs;

var key = args.SkipWhile(a => a != "--key").Skip(1).FirstOrDefault()
          ?? throw new ArgumentException("Usage: --urls http://127.0.0.1:PORT --key KEY");
OpenAIStub.Build(args, key, Recognize, Translate).Run();

// The English model is the only one, so the model, language and prompt asked for can't change anything.
static string Recognize(string model, byte[] wav, string? language, string? prompt)
{
    var folder = Directory.CreateTempSubdirectory("openai-stub");
    try
    {
        File.WriteAllBytes(Path.Combine(folder.FullName, "in.wav"), wav);
        var heard = Path.Combine(folder.FullName, "16k.wav");
        // pocketsphinx reads 16 kHz mono, and hears the first words far better after a little
        // silence to measure the noise on. Without dither (-D), the same audio always gives the same words.
        Run("sox", ["-D", Path.Combine(folder.FullName, "in.wav"), "-r", "16000", "-c", "1", "-b", "16", heard, "pad", "0.5", "0.5"]);
        return string.Join(" ", Run("pocketsphinx_continuous", ["-infile", heard, "-logfn", "/dev/null"])
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }
    finally { folder.Delete(true); }
}

// Apertium has English to Spanish; for every other target there is no answer but an error.
static string? Translate(string text, string targetCode) =>
    targetCode == "es" ? Run("apertium", ["-u", "eng-spa"], text).Trim() : null;

static string Run(string program, string[] arguments, string? input = null)
{
    var start = new ProcessStartInfo(program, arguments) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
    using var process = Process.Start(start)!;
    process.StandardInput.Write(input);
    process.StandardInput.Close();
    var error = process.StandardError.ReadToEndAsync();
    var output = process.StandardOutput.ReadToEnd();
    process.WaitForExit();
    return process.ExitCode == 0 ? output : throw new InvalidOperationException($"{program}: {error.Result.Trim()}");
}
