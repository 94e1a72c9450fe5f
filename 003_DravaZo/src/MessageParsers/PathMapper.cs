/*
 * Exposes a single PathMapper, created by Lazy on first read of Instance; the private constructor
 * prevents others.
 */
using System;
using DravaZo.BaseTypes;

namespace DravaZo.MessageParsers
{
    public sealed class PathMapper
    {
        private PathMapper()
        {
        }

        public static PathMapper Instance { get { return lazy.Value; } }
        private static readonly Lazy<PathMapper> lazy = new Lazy<PathMapper>(() => new PathMapper());

    }
}
