/*
 * Names the three template slots a drop may target and accepts a value only when it equals one of
 * them exactly and case-sensitively, so null or any other spelling is rejected.
 */
using System;

namespace MessageEditor
{
    public static class WorkflowTemplateBindingDropContract
    {
        public const string ReceivedMessageTemplateSlot = "ReceivedMessageTemplate";
        public const string MessageTemplateSlot = "MessageTemplate";
        public const string ResponseMessageTemplateSlot = "ResponseMessageTemplate";

        public static bool IsSupportedTemplateSlot( string? value )
        {
            return string.Equals( value , ReceivedMessageTemplateSlot , StringComparison.Ordinal ) || string.Equals( value , MessageTemplateSlot , StringComparison.Ordinal ) || string.Equals( value , ResponseMessageTemplateSlot , StringComparison.Ordinal );
        }
    }
}
