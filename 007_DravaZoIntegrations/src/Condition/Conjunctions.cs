/*
 * Joins conditions with And (0) or Or (1), each described by a lowercase word.
 */
using System.ComponentModel;

namespace DravaZo.Integrations.Condition
{
    public enum Conjunctions
    {
        [Description("and")]
        And = 0,
        [Description("or")]
        Or = 1
    }
}
