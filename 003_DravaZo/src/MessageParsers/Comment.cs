/*
 * A note attached to a message element, holding text, a colour and an expanded flag; Value and
 * Color declare defaults, so serializers that honour DefaultValue can omit them when unchanged.
 */
using System;
using System.ComponentModel;

namespace DravaZo.MessageParsers
{
    public class Comment
    {
        public string Name { get; set; }
        [DefaultValue("")]
        public string Value { get; set; } = "";

        [DefaultValue(CommentColorEnum.White)]
        public CommentColorEnum Color { get; set; }

        public bool IsExpanded { get; set; }

        /// <summary>
        /// Returns true only for a comment with no name that has text or a colour other than white.
        /// </summary>
        public bool IsWorthKeeping()
        {
            if (this != null)
            {
                if (string.IsNullOrEmpty(this.Name))
                {
                    if (!String.IsNullOrEmpty(Value) || Color != CommentColorEnum.White)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
