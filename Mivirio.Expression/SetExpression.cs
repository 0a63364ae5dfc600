/*
 * Parses and holds assignments of the forms name = value, name += value and name -= value, where
 * "+=" and "-=" may also have a space before "=". ParseSetExpressions reads a comma-separated list
 * and parses each item through ParseSetExpression. The right side is parsed by the caller's
 * ExpressionParser, so that parser's subquery handler still applies.
 */
using System;
using System.Collections;

namespace Mivirio.Expression
{
	public class SetExpression
	{
        private ExpressionName setExp;
        private ExpressionNode expVal;
        private SetExpressionModes setExpressionMode;

        public SetExpression(ExpressionName setExp, ExpressionNode expVal, SetExpressionModes mode)
        {
            this.setExp = setExp;
            this.expVal = expVal;
            this.setExpressionMode = mode;
        }

        public ExpressionName SetExpressionName
        {
            get { return setExp; }
            set { setExp = value; }
        }

        public ExpressionNode ValueExpression
        {
            get { return expVal; }
        }

        public SetExpressionModes SetExpressionMode
        {
            get { return setExpressionMode; }
        }

        public static SetExpression[] ParseSetExpressions(Scanner scanner , ExpressionParser parser)
        {
            IList exprs = new ArrayList();
            do
            {
                // Each pass scans past the token before an item, that is, the token before the
                // first item and then each ",". The scanner must sit on that token when this is
                // called.
                scanner.Scan();
                exprs.Add(ParseSetExpression(scanner, parser));
            } while (scanner.Token == ScannerToken.Comma);
            SetExpression[] l = new SetExpression[exprs.Count];
            exprs.CopyTo(l, 0);
            return l;
        }

        public static SetExpression ParseSetExpression(Scanner scanner , ExpressionParser parser )
        {
            if (scanner.Token != ScannerToken.Name)
            {
                throw new Exception("Name expected");
            }
            string qualifierOrName = scanner.GetString();
            scanner.Scan();
            ExpressionName expNm = null;
            string name ;
            // "t.col" gives a qualified name, while a lone name gets an empty qualifier; the
            // ExpressionName constructor strips enclosing brackets from both parts.
            if (scanner.Token == ScannerToken.Period)
            {
                scanner.Scan(); //skip .
                if (scanner.Token != ScannerToken.Name)
                {
                    throw new Exception("name expected");
                }
                name = scanner.GetString();
                scanner.Scan();

                expNm = new ExpressionName(qualifierOrName, name);
            }
			else
			{
				expNm = new ExpressionName("",qualifierOrName);
			}		

            // Example: "a += 1" scans "+" and then "=", giving mode Add with value 1; "a - = 1"
            // gives Remove in the same way.
            SetExpressionModes sMode = SetExpressionModes.Assign;
            // for set expression there can be space between '=' and "+=" , "-=" .
            // we need to handle the expression tokens seprately...
            if (scanner.Token == ScannerToken.MinusSign)
            {
                // set removal mode
                sMode = SetExpressionModes.Remove;
                scanner.Scan();
            }
            else if (scanner.Token == ScannerToken.PlusSign)
            {
                // set Addition mode.
                sMode = SetExpressionModes.Add; 
                scanner.Scan();
            }

            // If "=" does not follow the optional sign, as in "a + 1", parsing throws "'='
            // Expected".
            if (scanner.Token != ScannerToken.Eq)
            {
                throw new Exception("'=' Expected");
            }
            scanner.Scan();
            // The value may be NULL or a correlation-filtered node, as ParseRowValueConstructor
            // allows, rather than a boolean condition.
            ExpressionNode rightSideNode = parser.ParseRowValueConstructor(scanner);

            return new SetExpression(expNm, rightSideNode, sMode);
        }

       
	}
}
