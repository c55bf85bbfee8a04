using System;
using System.IO;
using System.Text;
using antlr.collections;

namespace Com.Sas.Ses.OfficeIntegration.Model
{
    /// <summary>Called for each node of a tree walk, with the node's parent (null for the top).</summary>
    public delegate void TreeWalkNotifyCallback(AST tree, AST parent);

    /// <summary>What a tree walk tells about each node.</summary>
    public delegate void TreeWalkNotify(AST tree, AST parent);

    /// <summary>
    /// The base of the formula parser: parses a formula into a tree (the subclass), prints a tree back as text,
    /// walks it node by node and replaces nodes. Trees are those of the formula grammar: operators are roots over
    /// their operands (binary: two children), a function call is its "name(" node over its arguments, separators and
    /// the closing parenthesis, a parenthesis is "(" over the expression and ")".
    /// </summary>
    public class SyntaxParser
    {
        private readonly PerfTimer _timerWalk = new PerfTimer("walkTree");

        public SyntaxParser() { }

        /// <summary>Parses text into a tree; the result is what the grammar evaluates to (null when nothing).</summary>
        public virtual object ParseText(TextReader textReader, string sourceName, out AST asTree)
        {
            throw new NotSupportedException("This parser has no grammar.");
        }

        /// <summary>A node that is a binary operator over its two children.</summary>
        public virtual bool isBinaryOperator(AST tree)
        {
            return tree != null && tree.getFirstChild() != null && tree.getFirstChild().getNextSibling() != null;
        }

        /// <summary>Prints the tree (the node and what is under it) as formula text; returns the number of nodes printed.</summary>
        public virtual int walkTree(AST tree, StringBuilder buffer, bool skipTopNode)
        {
            if (tree == null) return 0;
            _timerWalk.start();
            try { return print(tree, buffer, skipTopNode); }
            finally { _timerWalk.end(); }
        }

        private int print(AST tree, StringBuilder buffer, bool skipTopNode)
        {
            int count = 0;
            AST first = tree.getFirstChild();
            if (!skipTopNode && first != null && isBinaryOperator(tree))
            {
                count += print(first, buffer, false);
                buffer.Append(tree.getText());
                count++;
                for (AST c = first.getNextSibling(); c != null; c = c.getNextSibling()) count += print(c, buffer, false);
                return count;
            }
            if (!skipTopNode) { buffer.Append(tree.getText()); count++; }
            for (AST c = first; c != null; c = c.getNextSibling()) count += print(c, buffer, false);
            return count;
        }

        /// <summary>Visits every node, parents before children; returns the number of nodes visited.</summary>
        public virtual int walkTree(AST tree, TreeWalkNotify notify)
        {
            return visit(tree, null, notify);
        }

        private static int visit(AST node, AST parent, TreeWalkNotify notify)
        {
            if (node == null) return 0;
            notify?.Invoke(node, parent);
            int count = 1;
            for (AST c = node.getFirstChild(); c != null; c = c.getNextSibling()) count += visit(c, node, notify);
            return count;
        }

        /// <summary>
        /// Replaces the nodes whose type is types[i] and text is texts[i] (ignoring case where ignoreCase[i]) by
        /// replacementTexts[i] of type replacementTypes[i]; a replacement that is no function call drops the node's
        /// arguments.
        /// </summary>
        public void replaceNodes(AST tree, bool[] ignoreCase, string[] texts, int[] types, string[] replacementTexts, int[] replacementTypes)
        {
            walkTree(tree, new TreeWalkNotify(new TemplateNodeReplacer(ignoreCase, texts, types, replacementTexts, replacementTypes, null).replaceNodes));
        }

        /// <summary>Whether the tree prints back to the original formula (blanks aside); recreated is the printed text.</summary>
        public bool checkTreeAgainstOriginal(string original, AST tree, out string recreated)
        {
            StringBuilder sb = new StringBuilder();
            walkTree(tree, sb, false);
            recreated = sb.ToString();
            return string.Equals(squeeze(original), squeeze(recreated), StringComparison.Ordinal);
        }

        private static string squeeze(string s)
        {
            if (s == null) return string.Empty;
            StringBuilder sb = new StringBuilder(s.Length);
            bool quoted = false;
            foreach (char c in s)
            {
                if (c == '"') quoted = !quoted;
                if (!quoted && char.IsWhiteSpace(c)) continue;
                sb.Append(c);
            }
            return sb.ToString();
        }

        public void handleException(string message, Exception ex)
        {
            Global.TraceException(ex, message, Global.DebugMessageLevel.WARNING);
        }

        public virtual void resetTimers() { _timerWalk.reset(); }

        public virtual void printTimers()
        {
            Global.DebugMessage("Total time (" + _timerWalk.fetchDiagnosticString() + ") in seconds:" + _timerWalk.getTotalTimeInSeconds(), Global.DebugMessageLevel.DEBUG_MEDIUM);
        }
    }

    /// <summary>
    /// Replaces matching nodes during a tree walk: a node of type intTokType[i] whose text is stringList[i]
    /// (ignoring case where elementCheckList[i]) gets the text textReplacements[i], or the placeholder "{k}" of its
    /// occurrence k when there are no replacement texts, and the type tokTypeReplacement[i]. A replaced function call
    /// loses its arguments unless the replacement is again a function start. textPos[k] gets i (which entry matched).
    /// </summary>
    public class TemplateNodeReplacer
    {
        private readonly bool[] _ignoreCase;
        private readonly string[] _texts;
        private readonly int[] _types;
        private readonly string[] _replacements;
        private readonly int[] _replacementTypes;
        private readonly int[] _textPos;
        private int _occurrence;

        public TemplateNodeReplacer(bool[] elementCheckList, string[] stringList, int[] intTokType, string[] textReplacements, int[] tokTypeReplacement, int[] textPos)
        {
            _ignoreCase = elementCheckList ?? new bool[0];
            _texts = stringList ?? new string[0];
            _types = intTokType ?? new int[0];
            _replacements = textReplacements;
            _replacementTypes = tokTypeReplacement;
            _textPos = textPos;
        }

        public void replaceNodes(AST tree, AST parent)
        {
            if (tree == null) return;
            string text = tree.getText() ?? string.Empty;
            for (int i = 0; i < _texts.Length; i++)
            {
                if (i < _types.Length && tree.Type != _types[i]) continue;
                bool ic = i < _ignoreCase.Length && _ignoreCase[i];
                if (!string.Equals(text.Trim(), _texts[i], ic ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)) continue;
                int k = _occurrence++;
                string replacement = _replacements != null && i < _replacements.Length && _replacements[i] != null ? _replacements[i] : "{" + k + "}";
                tree.setText(replacement);
                if (_replacementTypes != null && i < _replacementTypes.Length) tree.Type = _replacementTypes[i];
                if (!replacement.EndsWith("(")) tree.setFirstChild(null);
                if (_textPos != null && k < _textPos.Length) _textPos[k] = i;
                return;
            }
        }
    }
}
