/*
 * Turns SQL-like condition and value text into ExpressionNode trees by recursive descent over a
 * Scanner that holds the current token. Entry points prime the scanner with Scan. Each parse
 * method consumes the tokens of its construct and leaves the scanner on the first token after it.
 * Conditions descend by precedence through OR, AND, NOT, IS TRUE/FALSE, then a parenthesized
 * condition or a predicate (comparison, LIKE, IS NULL, IN, EXISTS). Values descend through
 * additive, multiplicative and unary operators to primaries: literals, names, function calls,
 * brace escapes and correlation-filtered nodes. Subqueries are not parsed here but handed to
 * ParseSubQuery subscribers, which must advance the scanner past them and supply the result.
 */
using System;
using System.Collections;
using System.Collections.Specialized;

namespace Mivirio.Expression
{
    public class ExpressionParser
    {
        /// <summary>
        /// Backing delegate for the ParseSubQuery event; it is null while nothing has subscribed.
        /// </summary>
        private ParseSubQueryEventHandler _parseSubQuery;
        private object tag;
        public ExpressionNode ParseCondition(string condition)
        {
            Scanner s = new Scanner(condition);
            // The first token must be read before parsing, because every parse method starts by
            // examining scanner.Token.
            s.Scan();
            ExpressionNode node = ParseSearchCondition(s);
            // A leftover token means the text did not end after one condition. For example, "a = 1
            // b" stops on b and throws.
            if (s.Token != ScannerToken.End)
            {
                throw new Exception("syntax error");
            }
            return node;
        }

        public ExpressionNode ParseExpression(string condition)
        {
            Scanner s = new Scanner(condition);
            s.Scan();
            // Parses a single value, including NULL and the brace forms, rather than a boolean
            // condition.
            ExpressionNode node = ParseRowValueConstructor(s);
            if (s.Token != ScannerToken.End)
            {
                throw new Exception("syntax error");
            }
            return node;
        }

        public ExpressionNode ParseSearchCondition(Scanner scanner)
        {
            // Left-associative: "a or b or c" becomes Binary(Or, Binary(Or, a, b), c).
            ExpressionNode node = ParseBooleanTerm(scanner);
            while (scanner.Token == ScannerToken.Or)
            {
                scanner.Scan();
                node = new ExpressionBinary(ScannerToken.Or, node, ParseBooleanTerm(scanner));
            }
            return node;
        }

        private ExpressionNode ParseBooleanTerm(Scanner scanner)
        {
            // AND binds tighter than OR, so "a or b and c" becomes Binary(Or, a, Binary(And, b,
            // c)).
            ExpressionNode node = ParseBooleanFactor(scanner);
            while (scanner.Token == ScannerToken.And)
            {
                scanner.Scan();
                node = new ExpressionBinary(ScannerToken.And, node, ParseBooleanFactor(scanner));
            }
            return node;
        }

        private ExpressionNode ParseBooleanFactor(Scanner scanner)
        {
            // Only one NOT is taken. A second NOT directly after it falls through the value
            // methods to ParseNumericPrimary, which throws "syntax error".
            if (scanner.Token == ScannerToken.Not)
            {
                scanner.Scan();
                return new ExpressionUnary(ScannerToken.Not, ParseBooleanTest(scanner));
            }
            else
            {
                return ParseBooleanTest(scanner);
            }
        }

        private ExpressionNode ParseBooleanTest(Scanner scanner)
        {
            ExpressionNode node = ParseBooleanPrimary(scanner);
            // ParsePredicate has already consumed IS [NOT] NULL. It hands IS back here only when
            // the word after IS [NOT] is not NULL, so this branch handles IS [NOT] TRUE/FALSE.
            if (scanner.Token == ScannerToken.Is)
            {
                scanner.Scan();
                bool _not = false;
                if (scanner.Token == ScannerToken.Not)
                {
                    scanner.Scan();
                    _not = true;
                }
                if (scanner.Token != ScannerToken.True && scanner.Token != ScannerToken.False)
                {
                    throw new Exception("'TRUE' or 'FALSE' expected");
                }
                ScannerToken t = scanner.Token;
                scanner.Scan();
                node = new ExpressionIs(node, _not, t);
            }
            return node;
        }

        private ExpressionNode ParseBooleanPrimary(Scanner scanner)
        {
            ExpressionNode node = null;

            // A parenthesized condition may still be continued as arithmetic and compared. For
            // example, "(a + b) * 2 > c" gives Binary(>, Binary(*, Paren(a + b), 2), c).
            // Multiplicative operators are taken before additive ones to keep their precedence.
            if (scanner.Token == ScannerToken.LeftParen)
            {
                scanner.Scan();
                node = ParseSearchCondition(scanner);
                if (scanner.Token != ScannerToken.RightParen)
                {
                    throw new Exception("Parenthesis error");
                }
                scanner.Scan();

                node = new ExpressionParen(node);
                while (scanner.Token == ScannerToken.Asterisk || scanner.Token == ScannerToken.Solidus)
                {
                    ScannerToken t = scanner.Token;
                    scanner.Scan();
                    node = new ExpressionBinary(t, node, ParseFactor(scanner));
                }
                while (scanner.Token == ScannerToken.PlusSign || scanner.Token == ScannerToken.MinusSign
                        || scanner.Token == ScannerToken.BitWiseAnd || scanner.Token == ScannerToken.BitWiseOr
                        || scanner.Token == ScannerToken.Modulo)
                {
                    ScannerToken t = scanner.Token;
                    scanner.Scan();
                    // Each right operand is a full term, so in "(x) + y * z" the part y * z is
                    // grouped first.
                    node = new ExpressionBinary(t, node, ParseTerm(scanner));
                }
                if (IsCompOp(scanner.Token))
                {
                    ScannerToken t = scanner.Token;
                    scanner.Scan();
                    // The right side is parsed as a value, not a condition.
                    node = new ExpressionBinary(t, node, ParseRowValueConstructor(scanner));
                }

                return node;
            }

            return ParsePredicate(scanner);
        }



        private ExpressionNode ParsePredicate(Scanner scanner)
        {
            // EXISTS must be followed by "(" and SELECT. The scanner is left on SELECT for the
            // subquery handler, which must stop on the closing ")". forwardCorrelations is true
            // here and false for IN.
            if (scanner.Token == ScannerToken.Exists)
            {
                scanner.Scan();
                if (scanner.Token != ScannerToken.LeftParen)
                {
                    throw new Exception("'(' expected");
                }
                scanner.Scan();
                if (scanner.Token != ScannerToken.Select)
                {
                    throw new Exception("select expected");
                }
                object subquery = OnParseSubQuery(scanner, true);
                if (scanner.Token != ScannerToken.RightParen)
                {
                    throw new Exception("')' expected");
                }
                scanner.Scan();
                return new ExpressionExistsSubquery(subquery);
            }

            ExpressionNode node = ParseRowValueConstructor(scanner);
            // A bare value followed by ")" or "," is accepted as a condition. This lets a plain
            // value stand inside parentheses or serve as a function argument parsed through
            // ParseBooleanTerm.
            if (scanner.Token == ScannerToken.RightParen || scanner.Token == ScannerToken.Comma)
            {
                return node;
            }

            if (IsCompOp(scanner.Token))
            {
                ScannerToken t = scanner.Token;
                scanner.Scan();

                ExpressionNode right = ParseRowValueConstructor(scanner);
                return new ExpressionBinary(t, node, right);
            }

            // After a value, NOT is accepted only as the start of NOT LIKE; any other word after
            // it throws "'like' expected".
            if (scanner.Token == ScannerToken.Not)
            {
                scanner.Scan();
                if (scanner.Token != ScannerToken.Like)
                {
                    throw new Exception("'like' expected");
                }
                scanner.Scan();
                return new ExpressionLike(node, true, ParseRowValueConstructor(scanner));
            }

            if (scanner.Token == ScannerToken.Like)
            {
                scanner.Scan();
                return new ExpressionLike(node, false, ParseRowValueConstructor(scanner));
            }

            if (scanner.Token == ScannerToken.Is)
            {
                // The saved position and token allow a rewind. For "a is not true" the scan
                // reaches TRUE, the scanner is put back on IS, and a is returned, so
                // ParseBooleanTest can build the IS TRUE/FALSE node.
                ScannerToken t = scanner.Token; int pos = scanner.Pos;
                bool not = false;
                scanner.Scan();
                if (scanner.Token == ScannerToken.Not)
                {
                    scanner.Scan();
                    not = true;
                }
                if (scanner.Token != ScannerToken.Null)
                {
                    scanner.Pos = pos; scanner.Token = t; return node;
                }
                scanner.Scan();
                return new ExpressionIs(node, not, ScannerToken.Null);
            }


            if (scanner.Token == ScannerToken.In)
            {
                scanner.Scan();
                if (scanner.Token != ScannerToken.LeftParen)
                {
                    throw new Exception("'(' expected");
                }
                ArrayList nodes = new ArrayList();
                // Each pass first scans past the "(" or the preceding ",".
                do
                {
                    scanner.Scan();
                    // A SELECT as the next token makes this an IN subquery; the handler must leave
                    // the scanner on ")".
                    if (scanner.Token == ScannerToken.Select)
                    {
                        object subquery = OnParseSubQuery(scanner, false);
                        if (scanner.Token != ScannerToken.RightParen)
                        {
                            throw new Exception("')' expected");
                        }
                        scanner.Scan();
                        return new ExpressionInSubquery(node, subquery);
                    }
                    // Items are parsed as terms, so an item with a top-level +, -, &, | or % needs
                    // its own parentheses. "x in (1, 2*3)" gives two items, while "x in (1+2)"
                    // throws "')' expected".
                    ExpressionNode en = ParseTerm(scanner);
                    nodes.Add(en);
                } while (scanner.Token == ScannerToken.Comma);

                if (nodes.Count == 0)
                {
                    throw new Exception(" in cannot have empty list of values");
                }
                if (scanner.Token != ScannerToken.RightParen)
                {
                    throw new Exception("')' expected");
                }
                scanner.Scan();
                return new ExpressionIn(node, (ExpressionNode[]) nodes.ToArray(typeof(ExpressionNode)));
            }

            throw new Exception("'not', 'like' or 'is' or 'in' expected");
        }

        /// <summary>
        /// Carries the scanner to a ParseSubQuery subscriber, which parses the subquery from it and
        /// stores the outcome in SubQuery.
        /// </summary>
        public class ParseSubQueryEventArgs : EventArgs
        {
            public ParseSubQueryEventArgs(Scanner scanner, bool forwardCorrelations)
            {
                this.scanner = scanner;
                this.forwardCorrelations = forwardCorrelations;
            }

            private Scanner scanner;

            public Scanner Scanner
            {
                get { return scanner; }
            }

            private object subQuery;

            public object SubQuery
            {
                get { return subQuery; }
                set { subQuery = value; }
            }

            private object sourceQuery;

            public object SourceQuery
            {
                get { return sourceQuery; }
                set { sourceQuery = value; }
            }

            private bool forwardCorrelations;

            /// <summary>
            /// True when raised for EXISTS and false for IN; the parser only passes the value on.
            /// </summary>
            public bool ForwardCorrelations
            {
                get { return forwardCorrelations; }
                set { forwardCorrelations = value; }
            }
        }

        public delegate void ParseSubQueryEventHandler(object sender, ParseSubQueryEventArgs e);

        public event ParseSubQueryEventHandler ParseSubQuery
        {
            add { _parseSubQuery += value; }
            remove { _parseSubQuery -= value; }
        }

        /// <summary>
        /// Raises ParseSubQuery and throws NullReferenceException if no subscriber is attached or
        /// none sets SubQuery, so EXISTS and IN (SELECT ...) parse only while a handler is
        /// attached. All subscribers share one args object, so a later subscriber sees, and may
        /// overwrite, an earlier one's SubQuery.
        /// </summary>
        protected object OnParseSubQuery(Scanner scanner, bool forwardCorrelations)
        {
            ParseSubQueryEventArgs args = new ParseSubQueryEventArgs(scanner, forwardCorrelations); if (_parseSubQuery != null)
            {
                _parseSubQuery(this, args);
            }
            if (args.SubQuery == null)
            {
                throw new NullReferenceException("SubQuery cannot be null");
            }

            return args.SubQuery;
        }

        public ExpressionNode ParseRowValueConstructor(Scanner scanner)
        {
            // NULL becomes a primary at once, before any operator is looked at.
            if (scanner.Token == ScannerToken.Null)
            {
                scanner.Scan();
                return new ExpressionPrimary(ScannerToken.Null, "null");
            }
            ExpressionNode node = ParseValueExpression(scanner);
            // A "{" right after a plain or qualified name starts a correlation-filtered node, as
            // in "t{a: x, b.y, 0}". After any other value it is a syntax error.
            if (scanner.Token == ScannerToken.LeftBrace)
            {
                if (!(node is ExpressionName))
                {
                    throw new Exception("syntax error");
                }
                node = ParseConditonalNode((ExpressionName)node, scanner);
            }
            return node;
        }

        public ExpressionNode ParseConditonalNode(ExpressionName qualifier, Scanner scanner)
        {
            ExpressionNode defaultNode = null;
            IDictionary nodes = CollectionsUtil.CreateCaseInsensitiveHashtable();
            do
            {
                // Each pass scans past the "{" or ",". pos is the position just after that
                // separator, kept so that a "name.column" entry can be scanned again.
                int pos = scanner.Pos;
                scanner.Scan();
                // A name must be followed by ":" or "."; a bare name such as "t{x}" throws, so the
                // default entry has to begin with a token that is not a name.
                if (scanner.Token == ScannerToken.Name)
                {
                    string name = scanner.GetString();
                    scanner.Scan();
                    if (scanner.Token == ScannerToken.Colon)
                    {
                        scanner.Scan();
                        ExpressionNode o = ParseRowValueConstructor(scanner);

                        // Keys compare case-insensitively, and Hashtable.Add throws
                        // ArgumentException on a repeated key, so "t{a: 1, A: 2}" fails.
                        nodes.Add(name, o);
                    }
                    else if (scanner.Token == ScannerToken.Period)
                    {
                        // Rewinding and scanning again makes the whole "b.y" the entry's value,
                        // while b alone becomes its key.
                        scanner.Pos = pos;
                        scanner.Scan();
                        ExpressionNode o = ParseRowValueConstructor(scanner);
                        nodes.Add(name, o);
                    }
                    else
                    {
                        throw new Exception("syntax error");
                    }
                }
                else
                {
                    // Only one unnamed entry may serve as the default; a second one throws.
                    if (defaultNode == null)
                    {
                        defaultNode = ParseRowValueConstructor(scanner);
                    }
                    else
                    {
                        throw new Exception("syntax error");
                    }
                }
            } while (scanner.Token == ScannerToken.Comma);
            if (scanner.Token != ScannerToken.RightBrace)
            {
                throw new Exception("'}' expected ");
            }
            scanner.Scan();
            // Without an unnamed entry the default is a NULL primary; in the example "t{a: x, b.y,
            // 0}" the default is 0.
            if (defaultNode == null)
            {
                defaultNode = new ExpressionPrimary(ScannerToken.Null, "NULL");
            }
            return new ExpressionCorrelationFilteredNode(qualifier, nodes, defaultNode);
        }

        /// <summary>
        /// Modulo and the bitwise &amp; and | share the additive level, so "a + b * c % d" becomes
        /// Binary(%, Binary(+, a, Binary(*, b, c)), d). A leading "(" opens a nested value, and the
        /// multiplicative loop after it lets "(a) * b" group before any additive operator.
        /// </summary>
        private ExpressionNode ParseValueExpression(Scanner scanner)
        {
            ExpressionNode node = null;

            if (scanner.Token == ScannerToken.LeftParen)
            {
                scanner.Scan();
                node = ParseValueExpression(scanner);
                if (scanner.Token != ScannerToken.RightParen)
                {
                    throw new Exception(" ')' error");
                }
                scanner.Scan();
                node = new ExpressionParen(node);
                while (scanner.Token == ScannerToken.Asterisk || scanner.Token == ScannerToken.Solidus)
                {
                    ScannerToken t = scanner.Token;
                    scanner.Scan();
                    node = new ExpressionBinary(t, node, ParseFactor(scanner));

                }
            }
            else
            {
                node = ParseTerm(scanner);
            }
            while (scanner.Token == ScannerToken.PlusSign || scanner.Token == ScannerToken.MinusSign
                    || scanner.Token == ScannerToken.BitWiseAnd || scanner.Token == ScannerToken.BitWiseOr
                    || scanner.Token == ScannerToken.Modulo)
            {
                ScannerToken t = scanner.Token;
                scanner.Scan();
                node = new ExpressionBinary(t, node, ParseTerm(scanner));
            }

            return node;
        }

        private ExpressionNode ParseTerm(Scanner scanner)
        {
            ExpressionNode node = ParseFactor(scanner);
            // Left-associative: "a / b * c" becomes Binary(*, Binary(/, a, b), c).
            while ((scanner.Token == ScannerToken.Asterisk || scanner.Token == ScannerToken.Solidus))
            {
                ScannerToken t = scanner.Token;
                scanner.Scan();
                node = new ExpressionBinary(t, node, ParseFactor(scanner));
            }
            return node;
        }

        private ExpressionNode ParseFactor(Scanner scanner)
        {
            // Only one prefix sign is allowed, and its operand is a primary. So "-a * b" becomes
            // Binary(*, Unary(-, a), b), while "- -a" throws in ParseNumericPrimary.
            if (scanner.Token == ScannerToken.PlusSign || scanner.Token == ScannerToken.MinusSign
                || scanner.Token == ScannerToken.BitWiseNot)
            {
                ScannerToken t = scanner.Token;
                scanner.Scan();
                return new ExpressionUnary(t, ParseNumericPrimary(scanner));
            }
            return ParseNumericPrimary(scanner);
        }

        /// <summary>
        /// Callers here reach this method only when the current token is "("; any other token
        /// throws.
        /// </summary>
        public ExpressionNode ParseFunction(string name, Scanner scanner)
        {
            if (scanner.Token == ScannerToken.LeftParen)
            {
                scanner.Scan();
                IList nodes = new ArrayList();
                // "f()" gives a function with no parameters.
                if (scanner.Token != ScannerToken.RightParen)
                {
                    do
                    {
                        // On later passes the current token is the "," that ended the previous
                        // argument, and it is skipped here.
                        if (scanner.Token == ScannerToken.Comma)
                        {
                            scanner.Scan();
                        }
                        // Arguments are parsed as AND-chains. An argument with a top-level OR
                        // leaves the scanner on OR and fails with "')' expected".
                        nodes.Add(ParseBooleanTerm(scanner));

                    } while (scanner.Token == ScannerToken.Comma);
                }
                if (scanner.Token != ScannerToken.RightParen)
                {
                    throw new Exception("')' expected");
                }
                scanner.Scan();
                ExpressionNode[] args = new ExpressionNode[nodes.Count];
                nodes.CopyTo(args, 0);
                return new ExpressionFunction(name, args);
            }
            throw new Exception();
        }

        public ExpressionNode ParseNumericPrimary(Scanner scanner)
        {
            switch (scanner.Token)
            {
                // A "(" reached directly here wraps a nested value expression.
                case ScannerToken.LeftParen:
                    scanner.Scan();
                    ExpressionNode inner = ParseValueExpression(scanner);
                    if (scanner.Token != ScannerToken.RightParen)
                    {
                        throw new Exception(" ')' error");
                    }
                    scanner.Scan();
                    return new ExpressionParen(inner);
                case ScannerToken.Integer:
                case ScannerToken.Double:
                case ScannerToken.String:
                case ScannerToken.Single:
                case ScannerToken.Date:
                case ScannerToken.QuestionMark:
                    // Literals and "?" keep their token kind and the scanner's text for that
                    // token.
                    ExpressionNode en = new ExpressionPrimary(scanner.Token, scanner.GetString());
                    scanner.Scan();
                    return en;
                case ScannerToken.Distinct:
                case ScannerToken.Name:
                    string qualifierOrName = scanner.GetString();
                    scanner.Scan();
                    // A name starting with "@" becomes a Params primary at once, so it is never
                    // treated as a qualifier or a function name.
                    if (qualifierOrName.StartsWith("@"))
                        return new ExpressionPrimary(ScannerToken.Params, qualifierOrName);
                    // we have a qualified reference
                    if (scanner.Token == ScannerToken.Period)
                    {
                        scanner.Scan(); //skip .
                        // "t.*" becomes a name with the value "*".
                        if (scanner.Token == ScannerToken.Asterisk)
                        {
                            scanner.Scan();
                            return new ExpressionName(qualifierOrName, "*");
                        }
                        else
                        {
                            if (scanner.Token != ScannerToken.Name)
                            {
                                throw new Exception("name expected");
                            }
                        }
                        string name = scanner.GetString();
                        scanner.Scan();
                        // qualified function
                        if (scanner.Token == ScannerToken.LeftParen)
                        {
                            // A qualified call such as "s.f(x)" becomes a function named "s.f".
                            return ParseFunction(qualifierOrName + "." + name, scanner);
                        }
                        return new ExpressionName(qualifierOrName, name);
                    }
                    else
                        if (scanner.Token == ScannerToken.LeftParen)
                        {
                            return ParseFunction(qualifierOrName, scanner);
                        }
                    // An unqualified name gets an empty qualifier, which ExpressionStringizer
                    // checks so that it prints the value without a leading ".".
                    return new ExpressionName("", qualifierOrName);
                case ScannerToken.LeftBrace:
                    scanner.Scan();
                    // Start of the first token inside the braces. Tokens are then skipped until
                    // the first "}", which ends the escape.
                    int pos = scanner.Start;
                    while (scanner.Token != ScannerToken.RightBrace)
                    {
                        if (scanner.Token == ScannerToken.End)
                        {
                            throw new Exception("'}' expected");
                        }
                        scanner.Scan();
                    }

                    // Pos - pos - 1 takes the source text from that first token up to, but not
                    // including, the "}" just scanned.
                    string code = scanner.GetString(pos, scanner.Pos - pos - 1);
                    scanner.Scan();
                    return new ExpressionEscape(code);
            }
            // Any other token, such as NOT or End, cannot start a primary.
            throw new Exception("syntax error");
        }


        /// <summary>
        /// The six comparison tokens; ParsePredicate handles LIKE, IN and IS separately.
        /// </summary>
        protected bool IsCompOp(ScannerToken t)
        {
            switch (t)
            {
                case ScannerToken.Eq:
                case ScannerToken.Ge:
                case ScannerToken.Gt:
                case ScannerToken.Le:
                case ScannerToken.Lt:
                case ScannerToken.Ne:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Object held for the caller; the parser itself does not read it.
        /// </summary>
        public object Tag
        {
            get { return tag; }
            set { tag = value; }
        }

    }
}
