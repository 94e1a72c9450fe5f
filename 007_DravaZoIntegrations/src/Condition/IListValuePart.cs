/*
 * Evaluates a from-value against a list under a ListComparers operator, returning a
 * ValidatorResult.
 */
namespace DravaZo.Integrations.Condition
{
    public interface IListValuePart
    {
        DravaZo.Integrations.Validation.ValidatorResult EvaluateCondition(string fromValue, ListComparers comparer);
        void UpdateBindingPaths(Binding binding, string oldPath);
    }
}
