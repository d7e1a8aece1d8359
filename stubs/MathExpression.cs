// Stand-in for the maker's expression library (LANNOLOR.Math.Expression), which is not here.
// Parsing, type checking and evaluation are handed on to DynamicExpresso.Core (C#-like syntax).
using System;
using System.Collections.Generic;
using System.Linq;
using DynamicExpresso;

namespace LANNOLOR.Math.Expression
{
    /// <summary>
    /// A named, typed variable of an expression.
    /// </summary>
    public interface IVariable
    {
        string Name { get; }

        Type Type { get; }

        object Value { get; set; }
    }

    /// <summary>
    /// Creates expression variables.
    /// </summary>
    public class ExpressionFactory
    {
        public IVariable CreateVariable<T>(string name)
        {
            return new Variable<T>(name);
        }

        private class Variable<T> : IVariable
        {
            private object _value = default(T);

            public Variable(string name)
            {
                Name = name;
            }

            public string Name { get; }

            public Type Type => typeof(T);

            /// <summary>
            /// The value is converted to T when set.
            /// </summary>
            public object Value
            {
                get => _value;
                set => _value = value == null || value is T
                    ? value
                    : System.Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>
    /// A math expression over named variables.
    /// </summary>
    public class MathExpression
    {
        private readonly Dictionary<string, IVariable> _variables = new Dictionary<string, IVariable>();
        private Lambda _lambda;

        public MathExpression(string expression)
        {
            Expression = expression;
        }

        /// <summary>
        /// The expression text.
        /// </summary>
        public string Expression { get; }

        /// <summary>
        /// The identifier names the expression uses.
        /// </summary>
        public IEnumerable<string> ExpressionVariables
        {
            get
            {
                try
                {
                    return new Interpreter().DetectIdentifiers(Expression).UnknownIdentifiers.ToList();
                }
                catch (Exception)
                {
                    return new List<string>();
                }
            }
        }

        /// <summary>
        /// The bound variables by name.
        /// </summary>
        public Dictionary<string, IVariable> Variables => _variables;

        /// <summary>
        /// The result type of the last successful compilation.
        /// </summary>
        public Type ReturnType { get; private set; }

        /// <summary>
        /// Binds a variable; a later one of the same name replaces the earlier.
        /// </summary>
        public void AddVariable(IVariable variable)
        {
            _variables[variable.Name] = variable;
            _lambda = null;
        }

        public List<string> Compile()
        {
            return Compile(null);
        }

        /// <summary>
        /// Compiles the expression against the bound variables. Returns the error messages, empty
        /// when it compiles and its result converts to the expected type.
        /// </summary>
        public List<string> Compile(Type expectedType)
        {
            var errors = new List<string>();
            try
            {
                var parameters = _variables.Values.Select(v => new Parameter(v.Name, v.Type)).ToArray();
                var interpreter = new Interpreter();
                _lambda = expectedType == null
                    ? interpreter.Parse(Expression, parameters)
                    : interpreter.Parse(Expression, expectedType, parameters);
                ReturnType = _lambda.ReturnType;
            }
            catch (Exception ex)
            {
                _lambda = null;
                errors.Add(ex.Message);
            }
            return errors;
        }

        /// <summary>
        /// Computes the expression with the variables' current values.
        /// </summary>
        public object Evaluate()
        {
            if (_lambda == null)
            {
                var errors = Compile();
                if (errors.Count > 0)
                    throw new InvalidOperationException(errors[0]);
            }
            return _lambda.Invoke(_variables.Values.Select(v => new Parameter(v.Name, v.Type, v.Value)));
        }
    }
}
