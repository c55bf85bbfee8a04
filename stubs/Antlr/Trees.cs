// Stand-in for the ANTLR 2 C# runtime (antlr.runtime), which no package registry serves:
// abstract syntax trees (child-sibling nodes), the factory that builds them from tokens, and the
// root/last-child pair a rule builds its tree in.
namespace antlr.collections
{
    /// <summary>A tree node: a token type and text, a first child and a next sibling.</summary>
    public interface AST
    {
        int Type { get; set; }
        string getText();
        void setText(string text);
        AST getFirstChild();
        void setFirstChild(AST c);
        AST getNextSibling();
        void setNextSibling(AST n);
        /// <summary>Appends c (with its siblings) after the last child.</summary>
        void addChild(AST c);
        void initialize(IToken tok);
    }
}

namespace antlr
{
    using antlr.collections;

    public class CommonAST : AST
    {
        private AST down;
        private AST right;
        private string text;

        public CommonAST() { }

        public CommonAST(IToken tok)
        {
            initialize(tok);
        }

        public int Type { get; set; }
        public string getText() { return text; }
        public void setText(string text) { this.text = text; }
        public AST getFirstChild() { return down; }
        public void setFirstChild(AST c) { down = c; }
        public AST getNextSibling() { return right; }
        public void setNextSibling(AST n) { right = n; }

        public void addChild(AST c)
        {
            if (c == null)
                return;
            if (down == null)
            {
                down = c;
                return;
            }
            AST last = down;
            while (last.getNextSibling() != null)
                last = last.getNextSibling();
            last.setNextSibling(c);
        }

        public void initialize(IToken tok)
        {
            Type = tok.Type;
            text = tok.getText();
        }

        public override string ToString() { return text; }
    }

    /// <summary>
    /// The tree a rule is building: its root, and the last child added at the top level so the next
    /// one is linked after it.
    /// </summary>
    public class ASTPair
    {
        public AST root;
        public AST child;

        public void advanceChildToEnd()
        {
            if (child == null)
                return;
            while (child.getNextSibling() != null)
                child = child.getNextSibling();
        }
    }

    /// <summary>Builds tree nodes from tokens and links them as the generated rules ask (root^ and plain children).</summary>
    public class ASTFactory
    {
        private int maxNodeType;

        public virtual void setMaxNodeType(int types)
        {
            maxNodeType = types;
        }

        public virtual AST create(IToken tok)
        {
            if (tok == null)
                return null;
            return new CommonAST(tok);
        }

        /// <summary>
        /// Adds child after what the rule has built so far: as the first node when nothing is built,
        /// as the first child of a root that has none, else after the last child.
        /// </summary>
        public virtual void addASTChild(ref ASTPair currentAST, AST child)
        {
            if (child == null)
                return;
            if (currentAST.root == null)
                currentAST.root = child;
            else if (currentAST.child == null)
                currentAST.root.setFirstChild(child);
            else
                currentAST.child.setNextSibling(child);
            currentAST.child = child;
            currentAST.advanceChildToEnd();
        }

        /// <summary>Puts root above everything the rule has built so far, which becomes its children.</summary>
        public virtual void makeASTRoot(ref ASTPair currentAST, AST root)
        {
            if (root == null)
                return;
            root.addChild(currentAST.root);
            currentAST.child = currentAST.root;
            currentAST.advanceChildToEnd();
            currentAST.root = root;
        }
    }
}
