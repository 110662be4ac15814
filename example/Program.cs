// Recognizes a file of 16 kHz, 16-bit mono samples (raw, or WAV) and prints each word.
using System;
using System.IO;
using System.Runtime.InteropServices;
using Speech;

if (args.Length != 1 || !File.Exists(args[0]))
{
    Console.Error.WriteLine("usage: Example <16 kHz 16-bit mono .raw or .wav file>");
    return 1;
}

byte[] bytes = File.ReadAllBytes(args[0]);
// A WAV file's samples start after its "data" chunk header.
int start = bytes.AsSpan().StartsWith("RIFF"u8) ? bytes.AsSpan().IndexOf("data"u8) + 8 : 0;
short[] samples = MemoryMarshal.Cast<byte, short>(bytes.AsSpan(start)).ToArray();

try
{
    using Recognition recognition = new Recognition();
    int frames = 0;
    recognition.Pass1Progress += (sender, e) =>
    {
        if (++frames % 50 == 0)
            Console.WriteLine($"pass 1: {e.Progress:P0}");
    };
    recognition.Pass2Result += (sender, e) =>
    {
        Console.WriteLine("text\tcategory\toffset\tspan\tconfidence\tvolume\tF0 mean\tF0 skew");
        foreach (Word word in e.Words)
            Console.WriteLine($"{word.Text}\t{word.Category}\t{word.Offset}\t{word.Span}\t{word.Confidence}\t{word.Volume}\t{word.F0Mean}\t{word.F0Skew}");
    };
    recognition.Recognize(samples);
    return 0;
}
catch (RecognitionException e)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}
