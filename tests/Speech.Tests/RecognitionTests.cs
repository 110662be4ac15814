/*
 * Runs Recognition on PocketSphinx's own test recording, and also calls its native callbacks
 * directly with hand-built results, checking what reaches each Word. The tests share the static
 * Recognition.rawdata, JuliusLib's code pages and the Speech.jconf file beside the assembly, which
 * one test rewrites and restores, so they run one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Speech;
using Xunit;

namespace Speech.Tests
{
    // Recognition.rawdata is static, so these tests never run at the same time.
    [Collection("Recognition")]
    public class RecognitionTests
    {
        static short[] Samples(string name)
        {
            // A .raw file is bare 16-bit samples, so no header is skipped.
            return MemoryMarshal.Cast<byte, short>(File.ReadAllBytes("/usr/share/pocketsphinx/test/data/" + name)).ToArray();
        }

        static (Word[] words, List<double> progress) Recognize(bool cancel)
        {
            Word[] words = null;
            List<double> progress = new List<double>();
            using (Recognition recognition = new Recognition())
            {
                recognition.Pass1Progress += (sender, e) =>
                {
                    progress.Add(e.Progress);
                    // Setting Canceled on the tenth progress event is expected to end the stream
                    // with no Pass2Result, which leaves words null.
                    e.Canceled = cancel && progress.Count == 10;
                };
                recognition.Pass2Result += (sender, e) => words = e.Words;
                recognition.Recognize(Samples("goforward.raw"));
            }
            return (words, progress);
        }

        [Fact]
        public void RecognizesWordsWithRisingOffsetsAndProsody()
        {
            var (words, progress) = Recognize(false);

            Assert.Equal(new[] { "go", "forward", "ten", "meters" }, words.Select(w => w.Text));
            // Each word must end no later than the next one starts.
            Assert.All(words.Zip(words.Skip(1)), pair => Assert.True(pair.First.Offset + pair.First.Span <= pair.Second.Offset));
            Assert.All(words, w => Assert.InRange(w.Confidence, 0.0, 1.0));
            Assert.All(words, w => Assert.InRange(w.F0Mean, 60.0, 400.0));
            Assert.All(words, w => Assert.True(w.Volume > 0.0));
            // Volumes that differ between words show that the value is measured per span.
            Assert.True(words.Select(w => w.Volume).Distinct().Count() > 1);
            Assert.Equal(progress.OrderBy(p => p), progress);
            Assert.Equal(1.0, progress.Last(), 3);
        }

        [Fact]
        public void CancelingPass1StopsWithNoResult()
        {
            var (words, progress) = Recognize(true);

            Assert.Null(words);
            Assert.Equal(10, progress.Count);
        }

        [Fact]
        public void DisposeClosesTheEngineLog()
        {
            // A second Dispose must not throw, and a new Recognition must still work afterward.
            Recognition twice = new Recognition();
            twice.Dispose();
            twice.Dispose();
            Recognize(false);

            // The engine log, Speech.log in the temp directory, is expected to hold PocketSphinx's
            // INFO: lines after the run.
            Assert.Contains("INFO:", File.ReadAllText(Path.Combine(Path.GetTempPath(), "Speech.log")));
        }

        [Fact]
        public void BadOptionInJconfThrowsRecognitionException()
        {
            string jconf = Path.Combine(Path.GetDirectoryName(typeof(Recognition).Assembly.Location), "Speech.jconf");
            string original = File.ReadAllText(jconf);
            try
            {
                // -nosuchoption is not an option added with j_add_option, so it goes to
                // PocketSphinx's strict argument parser, which is expected to refuse it.
                File.WriteAllText(jconf, original + "-nosuchoption 1\n");
                Assert.Throws<RecognitionException>(() => new Recognition());
                // An unknown code page makes StrToCp give all bits set, so the charconv callback
                // refuses and loading the jconf returns null.
                File.WriteAllText(jconf, original.Replace("-charconv utf-8 utf-8", "-charconv utf-8 no-such-code"));
                Assert.Throws<RecognitionException>(() => new Recognition());
            }
            finally
            {
                // Restores the file so that later tests load the working configuration.
                File.WriteAllText(jconf, original);
            }
        }

        [Fact]
        public unsafe void ResultDecodesWordsWithFromCpAndTakesTheirPartOfSpeech()
        {
            Encoding sjis = CodePagesEncodingProvider.Instance.GetEncoding(932);
            Word[] words = null;
            using (Recognition recognition = new Recognition())
            {
                recognition.Pass2Result += (sender, e) => words = e.Words;
                // Word bytes are decoded with from_cp, here Shift-JIS (932), the encoding the
                // strings below are built in.
                mylib.JuliusLib.from_cp = 932;
                // One second of zero samples at 16 kHz, which covers frames 10 to 39.
                Recognition.rawdata = new short[16000];
                fixed (byte* today = sjis.GetBytes("今日\0"), name = sjis.GetBytes("今日+キョウ+名詞-普通名詞\0"), go = sjis.GetBytes("go\0"))
                {
                    __Word__* result = stackalloc __Word__[2];
                    result[0] = new __Word__ { woutput = (sbyte*)today, wname = (sbyte*)name, begin_frame = 10, end_frame = 29, confidence = 0.87f };
                    result[1] = new __Word__ { woutput = (sbyte*)go, wname = (sbyte*)go, begin_frame = 30, end_frame = 39 };
                    // Only the word list is filled, because OnResult is called directly with no
                    // decoder behind it.
                    __Recog__ recog = new __Recog__ { word_num = 2, word = result };
                    // The callback data is a GCHandle to the Recognition, passed as a pointer.
                    GCHandle handle = GCHandle.Alloc(recognition);
                    NativeCallbacks.OnResult(&recog, (void*)GCHandle.ToIntPtr(handle));
                    handle.Free();
                }
            }

            Assert.Equal("今日", words[0].Text);
            // The 名詞 part of wname makes the word a noun, while the wname go carries no part of
            // speech, so it is Undefined.
            Assert.Equal(Category.Noun, words[0].Category);
            Assert.Equal(Category.Undefined, words[1].Category);
            // At 10 ms a frame, frames 10 to 29 give an offset of 0.1 s and a span of 20 × 0.01 =
            // 0.2 s, and confidence 0.87 is expected back as 0.9.
            Assert.Equal(new[] { 0.1, 0.2, 0.9 }, new[] { words[0].Offset, words[0].Span, words[0].Confidence });
        }

        [Fact]
        public unsafe void CharconvTakesTwoKnownCodePages()
        {
            fixed (byte* utf8 = Encoding.ASCII.GetBytes("utf-8\0"), sjis = Encoding.ASCII.GetBytes("932\0"), unknown = Encoding.ASCII.GetBytes("no-such-code\0"))
            {
                sbyte** arg = stackalloc sbyte*[2] { (sbyte*)sjis, (sbyte*)utf8 };
                // With only one argument the option is refused and 0 comes back, because a source
                // and a target are both needed.
                Assert.Equal(0, NativeCallbacks.opt_charconv(null, arg, 1));
                Assert.Equal(1, NativeCallbacks.opt_charconv(null, arg, 2));
                // "932" is read as a code page number, and "utf-8" is read as a name that gives
                // 65001.
                Assert.Equal(932u, mylib.JuliusLib.from_cp);
                Assert.Equal(65001u, mylib.JuliusLib.to_cp);
                arg[1] = (sbyte*)unknown;
                // no-such-code maps to all bits set, so the pair is refused.
                Assert.Equal(0, NativeCallbacks.opt_charconv(null, arg, 2));
            }
        }
    }
}
