/*
 * Holds one recognized word with its category, timing, confidence and prosody values, and rounds
 * each number as it is stored. The public constructor takes a Category directly, while the
 * internal one maps a category name to the enum through CategoryName. Volume, F0Mean and F0Skew
 * start at zero and are set afterwards through their setters.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Security.Permissions;
using System.ComponentModel;
using System.Linq;

namespace Speech
{
    // 単語
    [DebuggerDisplay("{text}")]
    public class Word
    {
        // categoryName[(int)Category.Foo] が特定のカテゴリの名称であること
        static string[] CategoryName = { "", "動詞", "形容詞", "形状詞", "名詞", "代名詞", "副詞", "連体詞", "接続詞", "接尾辞", "接頭辞", "感動詞", "助動詞", "助詞", "補助記号", "記号" };

        string text;            // 単語
        Category category;      // 単語のカテゴリ

        double offset;          // 単語先頭の時刻。秒単位。
        double span;            // 単語の継続時間。秒単位。
        double confidence;      // 単語のconfidenceスコア。
        double volume;          // ユーザの平均音量の中での、該当単語の音量の倍率。1.0が平均値。
        double f0Mean;          // F0(ヘルツ)の平均値。
        double f0Skew;          // F0(ヘルツ)の歪度。定義はSciPyのskew()と同じ。

        // コンストラクタ
        public Word(string text, Category category, double offset, double span, double confidence)
        {
            this.text = text;
            this.category = category;

            // These asserts run only in debug builds, and release builds accept negative values
            // unchanged.
            Debug.Assert(0.0 <= offset);
            Debug.Assert(0.0 <= span);
            // Math.Round rounds midpoints to even by default; 1.23456 s becomes 1.2346 s.
            this.offset = Math.Round(offset, 4);         // offsetとspanは10kHzサンプリングが前提です
            this.span = Math.Round(span, 4);             // offsetとspanは10kHzサンプリングが前提です
            this.confidence = Math.Round(confidence, 1);  // confidenceは精度の観点から、小数点以下第1位にしました
        }

        // コンストラクタ(内部用)
        internal Word(string text, string category, double offset, double span, double confidence)
        {
            this.text = text;
            Debug.Assert(0.0 <= offset);
            Debug.Assert(0.0 <= span);
            this.offset = Math.Round(offset, 4);         // offsetとspanは10kHzサンプリングが前提です
            this.span = Math.Round(span, 4);             // offsetとspanは10kHzサンプリングが前提です
            this.confidence = Math.Round(confidence, 1);  // confidenceは精度の観点から、小数点以下第1位にしました

            // IndexOf returns -1 for an unknown or null name, which Max lifts to 0, Undefined; for
            // example "名詞" sits at index 4 and becomes Noun.
            int index = Math.Max(Array.IndexOf(CategoryName, category), 0);
            this.category = (Category)index;
        }

        // 文字列化
        public override string ToString()
        {
            // Returns only the surface text, the same value the debugger display shows.
            return this.text;
        }

        // 単語の表層
        public string Text
        {
            get { return this.text; }
        }

        // 単語のカテゴリ
        public Category Category
        {
            get { return this.category; }
        }
            
        // 単語先頭の時刻。秒単位。
        public double Offset
        {
            get { return offset; }
        }

        // 単語の継続時間。秒単位。
        public double Span
        {
            get { return span; }
        }

        // 単語のconfidenceスコア。
        public double Confidence
        {
            get { return confidence; }
        }

        // ユーザの平均音量の中での、該当単語の音量の倍率。
        public double Volume
        {
            get { return volume; }
            // Stored to three decimals, so 1.23456 becomes 1.235.
            set { volume = Math.Round(value, 3); }
        }

        // F0(ヘルツ)の平均値。
        public double F0Mean
        {
            get { return f0Mean; }
            // Rounded to whole hertz, so 182.6 becomes 183.
            set { f0Mean = Math.Round(value, 0); }
        }

        // F0(ヘルツ)の歪度。定義はSciPyのskew()と同じ。
        public double F0Skew
        {
            get { return f0Skew; }
            // Stored to three decimals, like Volume.
            set { f0Skew = Math.Round(value, 3); }
        }
    }
}
