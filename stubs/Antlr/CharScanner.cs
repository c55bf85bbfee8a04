// Stand-in for the ANTLR 2 C# runtime (antlr.runtime), which no package registry serves:
// character input with lookahead, and the base of hand-written or generated lexers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace antlr
{
    /// <summary>
    /// Lookahead over a stream of items: items are pulled only as far ahead as asked, and mark/rewind return to an
    /// earlier position (the base of the character and the token buffers).
    /// </summary>
    public abstract class LookaheadBuffer<T>
    {
        protected readonly List<T> queue = new List<T>();
        protected int pos;
        private int markers;

        /// <summary>Makes at least amount items available from the current position.</summary>
        protected abstract void fill(int amount);

        protected T ahead(int i)
        {
            fill(i);
            return queue[pos + i - 1];
        }

        public virtual void consume()
        {
            fill(1);
            pos++;
            // Without marks, items already behind us are no longer needed.
            if (markers == 0 && pos > 256)
            {
                queue.RemoveRange(0, pos);
                pos = 0;
            }
        }

        public virtual int mark()
        {
            markers++;
            return pos;
        }

        public virtual void rewind(int mark)
        {
            pos = mark;
            if (markers > 0)
                markers--;
        }
    }

    /// <summary>Characters with lookahead: LA(1) is the next one; mark/rewind return to a position.</summary>
    public abstract class InputBuffer : LookaheadBuffer<char>
    {
        /// <summary>The i-th character ahead (EOF_CHAR past the end).</summary>
        public virtual char LA(int i)
        {
            return ahead(i);
        }

        protected int available() { return queue.Count - pos; }
    }

    /// <summary>An InputBuffer reading from a TextReader.</summary>
    public class CharBuffer : InputBuffer
    {
        protected TextReader input;

        public CharBuffer(TextReader input)
        {
            this.input = input;
        }

        protected override void fill(int amount)
        {
            try
            {
                while (available() < amount)
                {
                    int c = input.Read();
                    queue.Add(c < 0 ? CharScanner.EOF_CHAR : (char)c);
                }
            }
            catch (IOException io)
            {
                throw new TokenStreamIOException(io);
            }
        }
    }

    /// <summary>
    /// Base of lexers: lookahead over the characters, the text of the token being read, its line and
    /// column, and match() that consumes expected characters or throws.
    /// </summary>
    public abstract class CharScanner : TokenStream
    {
        public const char EOF_CHAR = (char)0xFFFF;

        protected InputBuffer input;
        /// <summary>Text of the token being read: consume() appends each character it takes.</summary>
        protected StringBuilder text = new StringBuilder();
        protected string filename;
        private int line = 1;
        private int col = 1;
        private int tokenLine = 1;
        private int tokenCol = 1;

        protected CharScanner(InputBuffer cb)
        {
            input = cb;
        }

        public abstract IToken nextToken();

        public virtual char LA(int i) { return input.LA(i); }

        public virtual void consume()
        {
            char c = LA(1);
            if (c == EOF_CHAR)
                return;
            text.Append(c);
            input.consume();
            if (c == '\n')
            {
                line++;
                col = 1;
            }
            else
                col++;
        }

        public virtual void match(char c)
        {
            if (LA(1) != c)
                throw new MismatchedCharException(LA(1), c.ToString(), this);
            consume();
        }

        public virtual void match(string s)
        {
            for (int i = 0; i < s.Length; i++)
            {
                if (LA(i + 1) != s[i])
                    throw new MismatchedCharException(LA(i + 1), s, this);
            }
            for (int i = 0; i < s.Length; i++)
                consume();
        }

        private readonly Dictionary<int, int[]> marks = new Dictionary<int, int[]>();

        /// <summary>Notes the position (with the token text, line and column) so rewind can return to it.</summary>
        public virtual int mark()
        {
            int m = input.mark();
            marks[m] = new int[] { text.Length, line, col };
            return m;
        }

        public virtual void rewind(int m)
        {
            input.rewind(m);
            int[] state;
            if (marks.TryGetValue(m, out state))
            {
                text.Length = Math.Min(text.Length, state[0]);
                line = state[1];
                col = state[2];
                marks.Remove(m);
            }
        }

        /// <summary>Starts a new token here: clears its text and notes where it begins.</summary>
        public virtual void resetText()
        {
            text.Length = 0;
            tokenLine = line;
            tokenCol = col;
        }

        public virtual string getText() { return text.ToString(); }

        /// <summary>A token of type t with the text read since resetText and the place it started.</summary>
        protected virtual IToken makeToken(int t)
        {
            IToken tok = new CommonToken(t, text.ToString());
            tok.setLine(tokenLine);
            tok.setColumn(tokenCol);
            return tok;
        }

        public virtual string getFilename() { return filename; }
        public virtual void setFilename(string f) { filename = f; }
        public virtual int getLine() { return line; }
        public virtual int getColumn() { return col; }
    }
}
