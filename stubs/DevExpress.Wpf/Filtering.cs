// Stand-in for DevExpress WPF (DevExpress.Data.Filtering), which no registry serves: only the
// members MercuDyn's client uses. The criteria are plain objects that keep their operands; a
// string passed where a criterion is expected becomes an OperandValue.
namespace DevExpress.Data.Filtering
{
    public abstract class CriteriaOperator
    {
        /// <summary>The client passes a text filter where a criterion is expected.</summary>
        public static implicit operator CriteriaOperator(string value) => new OperandValue(value);
    }

    public enum GroupOperatorType
    {
        Or
    }

    public class GroupOperator : CriteriaOperator
    {
        public GroupOperator(GroupOperatorType type, params CriteriaOperator[] operands)
        {
            OperatorType = type;
            Operands = operands;
        }

        public GroupOperatorType OperatorType { get; }
        public CriteriaOperator[] Operands { get; }
    }

    public enum FunctionOperatorType
    {
        Contains
    }

    public class FunctionOperator : CriteriaOperator
    {
        public FunctionOperator(FunctionOperatorType type, params CriteriaOperator[] operands)
        {
            OperatorType = type;
            Operands = operands;
        }

        public FunctionOperatorType OperatorType { get; }
        public CriteriaOperator[] Operands { get; }
    }

    public class OperandProperty : CriteriaOperator
    {
        public OperandProperty(string propertyName)
        {
            PropertyName = propertyName;
        }

        public string PropertyName { get; }
    }

    public class OperandValue : CriteriaOperator
    {
        public OperandValue(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }
}
