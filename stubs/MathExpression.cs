// Stand-in for LANNOLOR.Math.Expression, the expression language of the templates
// ([Column], 'text', ==, IF(c, a, b), ToString(x), + joining text), handed on to NCalc.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NCalc;

namespace LANNOLOR.Math.Expression
{
    public interface IVariable
    {
        object Value { get; set; }
    }

    /// <summary>
    /// A typed variable of an expression; until it is given a value it holds its type's default.
    /// </summary>
    public class Variable : IVariable
    {
        private object _value;

        public Variable(string name, Type type)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; private set; }
        public Type Type { get; private set; }

        public object Value
        {
            get { return _value; }
            set { _value = value is DBNull ? null : value; }
        }

        /// <summary>
        /// The value as the variable's type; its type's default when it has none.
        /// </summary>
        public object TypedValue
        {
            get
            {
                if (_value == null)
                {
                    return Type == typeof(string) ? string.Empty : Activator.CreateInstance(Type);
                }
                return Type == typeof(string) ? Convert.ToString(_value, CultureInfo.InvariantCulture) : Convert.ChangeType(_value, Type, CultureInfo.InvariantCulture);
            }
        }
    }

    public class ExpressionFactory
    {
        public IVariable CreateVariable<T>(string name)
        {
            return new Variable(name, typeof(T));
        }
    }

    /// <summary>
    /// An error found when compiling an expression.
    /// </summary>
    public class ExpressionError
    {
        public ExpressionError(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }

        public override string ToString()
        {
            return Message;
        }
    }

    public class MathExpression
    {
        // '+' joins text and adds numbers as it is; NCalc's StringConcat would join numbers too.
        private const ExpressionOptions Options = ExpressionOptions.IgnoreCaseAtBuiltInFunctions;
        private readonly string _text;
        private readonly NCalc.Expression _expression;
        private List<string> _expressionVariables;

        public MathExpression(string text)
        {
            _text = text;
            _expression = new NCalc.Expression(text, Options) { CultureInfo = CultureInfo.InvariantCulture };
            _expression.Functions["ToString"] = args => Convert.ToString(args.Evaluate(0), CultureInfo.InvariantCulture);
            Variables = new Dictionary<string, IVariable>();
        }

        /// <summary>
        /// The names that the expression refers to in brackets.
        /// </summary>
        public IList<string> ExpressionVariables
        {
            get
            {
                if (_expressionVariables == null)
                {
                    Parse();
                }
                return _expressionVariables;
            }
        }

        public IDictionary<string, IVariable> Variables { get; private set; }

        /// <summary>
        /// Reads the expression; throws when it is not valid.
        /// </summary>
        public void Parse()
        {
            if (_expression.HasErrors())
            {
                throw new ArgumentException("Invalid expression: " + _text, _expression.Error);
            }
            _expressionVariables = _expression.GetParameterNames().Distinct().ToList();
        }

        public void AddVariable(IVariable variable)
        {
            Variable typed = (Variable)variable;
            Variables[typed.Name] = typed;
        }

        public IList<ExpressionError> Compile()
        {
            return Compile(null);
        }

        /// <summary>
        /// Checks the syntax, that each name has a variable, and, given a type, that the result
        /// has that type (found by evaluating on the variables' values).
        /// </summary>
        public IList<ExpressionError> Compile(Type expected)
        {
            List<ExpressionError> errors = new List<ExpressionError>();
            try
            {
                Parse();
            }
            catch (ArgumentException e)
            {
                errors.Add(new ExpressionError(e.Message));
                return errors;
            }
            errors.AddRange(_expressionVariables.Where(n => !Variables.ContainsKey(n)).Select(n => new ExpressionError("Unknown name: " + n)));
            if (errors.Count == 0 && expected != null)
            {
                try
                {
                    object result = Evaluate();
                    if (result == null || !IsOfType(result, expected))
                    {
                        errors.Add(new ExpressionError(string.Format("The result is not of type {0}", expected.Name)));
                    }
                }
                catch (Exception e)
                {
                    errors.Add(new ExpressionError(e.Message));
                }
            }
            return errors;
        }

        public object Evaluate()
        {
            foreach (Variable variable in Variables.Values.Cast<Variable>())
            {
                _expression.Parameters[variable.Name] = variable.TypedValue;
            }
            return _expression.Evaluate();
        }

        public T Evaluate<T>()
        {
            object result = Evaluate();
            return typeof(T) == typeof(string) ? (T)(object)Convert.ToString(result, CultureInfo.InvariantCulture) : (T)Convert.ChangeType(result, typeof(T), CultureInfo.InvariantCulture);
        }

        private static bool IsOfType(object result, Type expected)
        {
            bool numeric = result is int || result is long || result is double || result is decimal || result is float;
            if (expected == typeof(double) || expected == typeof(int))
            {
                return numeric;
            }
            return expected.IsInstanceOfType(result);
        }
    }
}
