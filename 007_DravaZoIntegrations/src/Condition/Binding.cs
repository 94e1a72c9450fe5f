namespace DravaZo.Integrations.Condition
{
    /// <summary>
    /// A struct, so copies of a Binding are independent and changing one does not change another.
    /// </summary>
    public struct Binding
    {
        public Binding(string name, string path)
        {
            Name = name;
            Path = path;
            // Struct constructors must assign every member, so Source is set to null here
            // explicitly.
            Source = null;
        }

        public Binding(string name, string path, string source)
        {
            Name = name;
            Path = path;
            Source = source;
        }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the path.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Gets or sets the source id of the binding.
        /// </summary>
        /// <value>
        /// The source.
        /// </value>
        public string Source { get; set; }
    }
}
