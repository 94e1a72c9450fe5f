/*
 * Loads a catalogue of common entities, their properties and reusable structures, plus three
 * pipe-delimited HL7 lookup tables. It then resolves HL7 paths and XML, JSON or CSV field paths to
 * CommonField results that name an entity, a property and optionally a structure sub-property.
 * CommonFieldsManager fetches everything once through EnsurePopulatedAsync. Concurrent callers
 * share one in-flight task, and a failed or cancelled load is retried by the next caller. The
 * finished dictionaries are swapped in under a lock only after every step has succeeded. AKA
 * entries supply alternative names and per-use preferred display names, and both matching and
 * naming consult them.
 */
using DravaZo.BaseTypes;
using DravaZo.MessageParsers;

using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace DravaZo.CommonFields
{
    /// <summary>
    /// An alternative name for an entity or property: Value is the spelling that is matched, Use
    /// optionally qualifies it, and PreferedName replaces the display text for that use.
    /// </summary>
    public class AKA
    {
        public AKA(string value, string use, string preferedName)
        {
            this.Value = value;
            this.Use = use;
            this.PreferedName = preferedName;
        }

        public string Value { get; set; }

        public string Use { get; set; }

        public string PreferedName { get; set; }

        public override string ToString()
        {
            // With no Use the bare Value is shown; with a Use, a non-null PreferedName wins,
            // otherwise Value "DOB" with Use "Birth" gives "DOB - Birth".
            return Use == null ? Value : (this.PreferedName == null ? Value + " - " + Use : this.PreferedName);
        }
    }

    /// <summary>
    /// A resolved reference: Entity alone for a whole entity, plus Property for one of its fields,
    /// plus StructureProperty when the field's structure was drilled into; Use records which use
    /// qualifier of the property applied.
    /// </summary>
    public class CommonField
    {
        public Entity Entity { get; set; }

        public Property Property { get; set; }

        public Property StructureProperty { get; set; }

        /// <summary>
        /// Builds the technical name as property name with the use in parentheses, e.g.
        /// "Name(Legal)"; a preferred name registered for that use replaces the whole result, and
        /// with no Property the result is empty.
        /// </summary>
        public string GetPropertyUseName()
        {
            if (Property == null)
            {
                return "";
            }
            else
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(this.Property.Name);
                if (!string.IsNullOrWhiteSpace(this.Use))
                {
                    string preferedName = Property.GetPreferedNameOfUse(this.Use);
                    if(preferedName != null)
                    {
                        return preferedName;
                    }
                    
                    sb.Append("(");
                    sb.Append(this.Use);
                    sb.Append(")");
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Puts the use before the name with no separator, so Use "Home" and Property "Phone" give
        /// "HomePhone", unless the property has a preferred name for that use, which is returned on
        /// its own instead.
        /// </summary>
        public string GetFriendlyPropertyUseName()
        {
            if (Property == null)
            {
                return "";
            }
            else
            {
                StringBuilder sb = new StringBuilder();
                if (!string.IsNullOrWhiteSpace(this.Use))
                {
                    string preferedName = Property.GetPreferedNameOfUse(this.Use);
                    if (preferedName != null)
                    {
                        return preferedName;
                    }
                    sb.Append(this.Use);
                }
                sb.Append(this.Property.Name);
                return sb.ToString();
            }
        }

        public string Use { get; set; }

        public override string ToString()
        {
            // Dotted full path, e.g. "Patient.Address(Home).City" for entity, property with use,
            // and structure property; with no Entity it falls back to the default object ToString.
            return Entity != null ? (Property != null ? (StructureProperty != null ? Entity.Name + "." + GetPropertyUseName() + "." + StructureProperty.Name : Entity.Name + "." + GetPropertyUseName()) : Entity.Name ?? "") : base.ToString();
        }

        public string ShortName()
        {
            // Shortest meaningful label: the structure property name if present, else the friendly
            // property name, else the entity name.
            return Entity != null ? (Property != null ? (StructureProperty != null ? (StructureProperty.Name ?? "") : GetFriendlyPropertyUseName() ?? "") : Entity.Name ?? "") : base.ToString();
        } 
    }

    /// <summary>
    /// Holds the loaded catalogue and indexes and answers path lookups against them; every lookup
    /// reads these dictionaries, so before EnsurePopulatedAsync completes it searches the empty
    /// initial ones and returns null.
    /// </summary>
    public class CommonFieldsManager
    {

        /// <summary>
        /// Entity catalogue keyed case-insensitively by name; replaced as a whole when population
        /// completes.
        /// </summary>
        public Dictionary<string, Entity> Entities { get; set; } = new Dictionary<string, Entity>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reusable property groups that a Property references through its Structure name;
        /// GetCommonFieldPropertyByName descends into them.
        /// </summary>
        public Dictionary<string, Entity> Structures { get; set; } = new Dictionary<string, Entity>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keyed by the first column of the field index table and probed with
        /// PathSplitter.ToFieldTerminatingPath(); the comparison is case-sensitive, unlike the
        /// entity dictionaries.
        /// </summary>
        public Dictionary<string, PropertyType> HL7FieldIndex { get; set; } = new Dictionary<string, PropertyType>();

        /// <summary>
        /// Keyed by the first column of the data type table; GetByHL7Path probes it with a field's
        /// HL7 type name, a dot and the path's Component value.
        /// </summary>
        public Dictionary<string, PropertyType> HL7DataTypeIndex { get; set; } = new Dictionary<string, PropertyType>();

        /// <summary>
        /// Segment id to entity, used when an HL7 path ends at segment level.
        /// </summary>
        public Dictionary<string, Entity> HL7SegmentIndex { get; set; } = new Dictionary<string, Entity>();

        /// <summary>
        /// Second fallback for segment-level HL7 paths, checked only after HL7SegmentIndex misses.
        /// </summary>
        public Dictionary<string, Entity> HL7EntityIndex { get; set; } = new Dictionary<string, Entity>();

        /// <summary>
        /// The shared load task returned to every caller while loading; it is cleared after a
        /// failure so that a later call starts a fresh load.
        /// </summary>
        private Task populateEntitiesTask;
        /// <summary>
        /// Set only in the same locked step that publishes the dictionaries; once true,
        /// EnsurePopulatedAsync returns a completed task without looking at the old task.
        /// </summary>
        private bool entitiesPopulated;
        /// <summary>
        /// Guards the task field, the flag and the final dictionary swap.
        /// </summary>
        private readonly object populateLock = new object();

        public CommonFieldsManager()
        {
            // Nothing to do here
        }

        /// <summary>
        /// Awaits EnsurePopulatedAsync, so it joins the same single load as every other caller.
        /// </summary>
        public async Task PopulateEntities()
        {
            await EnsurePopulatedAsync();
        }

        /// <summary>
        /// Under the lock it returns a finished task once loaded; otherwise it reuses the in-flight
        /// task, or starts a new one when none exists or the last one was cancelled or faulted.
        /// Callers arriving during a load therefore await the same work.
        /// </summary>
        public Task EnsurePopulatedAsync()
        {
            lock (populateLock)
            {
                if (entitiesPopulated)
                {
                    return Task.CompletedTask;
                }

                if (populateEntitiesTask == null || populateEntitiesTask.IsCanceled || populateEntitiesTask.IsFaulted)
                {
                    populateEntitiesTask = PopulateEntitiesWithRecoveryAsync();
                }

                return populateEntitiesTask;
            }
        }

        /// <summary>
        /// A failure clears the shared task before rethrowing, unless a load already succeeded;
        /// throw; keeps the original exception for every awaiting caller.
        /// </summary>
        private async Task PopulateEntitiesWithRecoveryAsync()
        {
            try
            {
                await PopulateEntitiesCoreAsync();
            }
            catch
            {
                lock (populateLock)
                {
                    if (!entitiesPopulated)
                    {
                        populateEntitiesTask = null;
                    }
                }

                throw;
            }
        }

        private async Task PopulateEntitiesCoreAsync()
        {
            // Both catalogue strings are fetched first; when the entities string is null, both
            // dictionaries stay empty and the structures string is never parsed.
            string entitiesString = await Helpers.GetStringFromAzureStorage("https://storage.example/knowntypes/v1Entitites");
            string structureString = await Helpers.GetStringFromAzureStorage("https://storage.example/knowntypes/v1Structures");
            Dictionary<string, Entity> entities = new Dictionary<string, Entity>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, Entity> structures = new Dictionary<string, Entity>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, PropertyType> hl7FieldIndex = new Dictionary<string, PropertyType>();
            Dictionary<string, PropertyType> hl7DataTypeIndex = new Dictionary<string, PropertyType>();
            Dictionary<string, Entity> hl7SegmentIndex = new Dictionary<string, Entity>();
            if (entitiesString != null)
            {
                // TypeNameHandling.None makes Json.NET build only the declared Entity and Property
                // types and ignore any type names embedded in the data.
                JsonSerializerSettings settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None };
                List<Entity> listEntities = JsonConvert.DeserializeObject<List<Entity>>(entitiesString, settings);
                // Duplicate or unnamed entries are filtered here, so the first entity of each name
                // wins.
                entities = ToEntityDictionary(listEntities);
                List<Entity> listStructures = JsonConvert.DeserializeObject<List<Entity>>(structureString, settings);
                structures = ToEntityDictionary(listStructures);
            }

            // Each field index line is pipe-separated: column 0 is the key, 1 the HL7 type, 2 an
            // entity name, 3 a property name and 5 the use. Lines are split on CRLF, and blank
            // ones such as a trailing line are skipped; a line with too few columns throws and
            // fails the whole load.
            string[] pathLines = (await Helpers.GetStringFromAzureStorage("https://storage.example/knowntypes/HL7FieldsIndex")).Split("\r\n");
            foreach (string line in pathLines)
            {
                if (line == "")
                {
                    continue;
                }

                string[] splittedLine = line.Split('|');
                Entity hl7Entity = null;
                // Rows whose entity is unknown or whose property column is empty are dropped
                // without error.
                if (splittedLine[2].Length > 0)
                {
                    string entityName = splittedLine[2];
                    if (entities.ContainsKey(entityName))
                    {
                        hl7Entity = entities[entityName];
                    }
                }

                if (hl7Entity != null && splittedLine[3].Length > 0)
                {
                    string hL7Type = splittedLine[1];
                    string name = splittedLine[5];
                    // The property name match here is exact and case-sensitive, unlike the
                    // case-insensitive path lookups.
                    Property property = hl7Entity.Properties.FirstOrDefault(p => p.Name == splittedLine[3]);
                    if (property != null)
                    {
                        // Add throws on a repeated key, which fails the load and leaves the
                        // previously published dictionaries in place.
                        hl7FieldIndex.Add(splittedLine[0], new PropertyType(property, hL7Type, name));
                    }
                }
            }

            // Data type lines use column 4 as a structure name resolved against structures, column
            // 3 as the property within it and column 1 as the HL7 type; no use is stored.
            pathLines = (await Helpers.GetStringFromAzureStorage("https://storage.example/knowntypes/HL7DataTypeIndex")).Split("\r\n");
            foreach (string line in pathLines)
            {
                if (line == "")
                {
                    continue;
                }

                string[] splittedLine = line.Split('|');
                Entity hl7Entity = null;
                if (splittedLine[4].Length > 0)
                {
                    string structureName = splittedLine[4];
                    if (structures.ContainsKey(structureName))
                    {
                        hl7Entity = structures[structureName];
                    }
                }

                if (hl7Entity != null && splittedLine[3].Length > 0)
                {
                    string hL7Type = splittedLine[1];
                    Property property = hl7Entity.Properties.FirstOrDefault(p => p.Name == splittedLine[3]);
                    if (property != null)
                    {
                        hl7DataTypeIndex.Add(splittedLine[0], new PropertyType(property, hL7Type));
                    }
                }
            }

            // Segment index lines map column 0 to the entity named in column 2, and unknown entity
            // names are skipped.
            pathLines = (await Helpers.GetStringFromAzureStorage("https://storage.example/knowntypes/HL7SegmentIndex")).Split("\r\n");
            foreach (string line in pathLines)
            {
                if (line == "")
                {
                    continue;
                }

                string[] splittedLine = line.Split('|');
                Entity hl7Entity = null;
                if (splittedLine[2].Length > 0)
                {
                    string entityName = splittedLine[2];
                    if (entities.ContainsKey(entityName))
                    {
                        hl7Entity = entities[entityName];
                        hl7SegmentIndex.Add(splittedLine[0], hl7Entity);
                    }
                }
            }

            // All five dictionaries and the flag change together, so a caller that awaited
            // EnsurePopulatedAsync sees a complete load rather than a partial one.
            lock (populateLock)
            {
                Entities = entities;
                Structures = structures;
                HL7FieldIndex = hl7FieldIndex;
                HL7DataTypeIndex = hl7DataTypeIndex;
                HL7SegmentIndex = hl7SegmentIndex;
                entitiesPopulated = true;
            }
        }

        /// <summary>
        /// Builds a case-insensitive name map. It accepts a null list, skips null or blank-named
        /// items and keeps the first of any names that differ only in case, e.g. "Patient" then
        /// "PATIENT" keeps the first.
        /// </summary>
        private static Dictionary<string, Entity> ToEntityDictionary(IEnumerable<Entity> entities)
        {
            Dictionary<string, Entity> dictionary = new Dictionary<string, Entity>(StringComparer.OrdinalIgnoreCase);
            foreach (Entity item in entities ?? Enumerable.Empty<Entity>())
            {
                if (item != null && !string.IsNullOrWhiteSpace(item.Name) && !dictionary.ContainsKey(item.Name))
                {
                    dictionary.Add(item.Name, item);
                }
            }

            return dictionary;
        }


        /// <summary>
        /// Parses the text path and returns null when PathSplitter reports it invalid.
        /// </summary>
        public CommonField GetByHL7Path(string path)
        {
            PathSplitter pathSplitter = new PathSplitter(path);
            return pathSplitter.IsValid ? GetByHL7Path(pathSplitter) : null;
        }

        /// <summary>
        /// A field-level match comes first: the path is reduced to its field-terminating form and
        /// looked up in the field index, giving property, owning entity and use. Only when that
        /// misses, and the path ends at a hyphen, segment or segment index, does it fall back to a
        /// whole-entity match by segment id.
        /// </summary>
        public CommonField GetByHL7Path(PathSplitter path)
        {
            string cacheKey = path.ToFieldTerminatingPath();
            if (HL7FieldIndex.ContainsKey(cacheKey))
            {
                CommonField commonField = new CommonField();
                Property commonProperty = HL7FieldIndex[cacheKey].Property;
                commonField.Property = commonProperty;
                commonField.Entity = commonProperty.ParentEntity;
                commonField.Use = HL7FieldIndex[cacheKey].Use;

                // For component or subcomponent paths, the field's HL7 type plus the path's
                // component selects a structure property; a subcomponent is resolved only as far
                // as its component.
                if (path.PathTerminationPoint == PathTypes.Component || path.PathTerminationPoint == PathTypes.SubComponent)
                {
                    // Need to update structure path
                    string structurename = HL7FieldIndex[cacheKey].HL7Type;
                    // If the type is null or has no entry for this component, StructureProperty
                    // stays null and the field-level result is still returned.
                    if (structurename != null && HL7DataTypeIndex.ContainsKey(structurename + "." + path.Component))
                    {
                        PropertyType pt = HL7DataTypeIndex[structurename + "." + path.Component];
                        if (pt != null)
                        {
                            commonField.StructureProperty = pt.Property;
                        }
                    }
                }
                return commonField;
            }
            else if (path.PathTerminationPoint == PathTypes.Hyphen || path.PathTerminationPoint == PathTypes.Segment || path.PathTerminationPoint == PathTypes.SegmentIndex)
            {
                // A segment-level match gives the whole entity with Property left null, so
                // ToString prints only the entity name.
                if (HL7SegmentIndex.ContainsKey(path.Segment))
                {
                    CommonField commonField = new CommonField();
                    Entity commonEntity = HL7SegmentIndex[path.Segment];
                    commonField.Entity = commonEntity;
                    return commonField;
                }
                else if (HL7EntityIndex.ContainsKey(path.Segment))
                {
                    CommonField commonField = new CommonField();
                    Entity commonEntity = HL7EntityIndex[path.Segment];
                    commonField.Entity = commonEntity;
                    return commonField;
                }
            }
            return null;
        }
    

        /// <summary>
        /// Takes the last section of the field's path for the given message type, strips any
        /// leading '@' and resolves it. With a parent common field it looks only within that
        /// parent's entity; without one it tries an entity name or AKA first, then a property of
        /// any entity.
        /// </summary>
        public CommonField GetByXMLOrJSONPath(StructureField structureField, CommonField parentCommonField, StructureField parent, MessageTypes messageType)
        {
            string path = structureField.MessageTypePath(messageType);
            string[] pathSections = null;
            switch (messageType)
            {
                case MessageTypes.XML:

                    // Xml path has '/' as a seporator
                    pathSections = path.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
                    break;
                case MessageTypes.JSON:
                    pathSections = path.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                    break;
                case MessageTypes.CSV:
                    // CSV fields have no hierarchy, so the field name itself is the only section.
                    pathSections = new string[] {structureField.Name };
                    break;


                default:
                    throw new NotImplementedException("Invalid message type from splitting the path");
            }
            // E.g. XML path "/Patient/@id" yields "id"; a path that splits into nothing falls back
            // to the field name.
            string pathSection = pathSections.Length > 0 ? pathSections[pathSections.Length - 1].TrimStart('@') : structureField.Name;
            CommonField commonField = null;
            if (parentCommonField != null)
            {
                // A parent with no entity yields null rather than a catalogue-wide search.
                if (parentCommonField.Entity is Entity parentEntity)
                {
                    commonField = GetCommonFieldPropertyByName(parentCommonField, pathSection);
                }
            }
            else
            {
                commonField = GetCommonFieldEntityByName(pathSection);
                if (commonField == null)
                {
                    // Only reached without a parent, so entity names and AKAs take priority over
                    // property names anywhere in the catalogue.
                    commonField = GetCommonFieldPropertyByNameWithoutParent(pathSection);
                }
            }
            return commonField;
        }

    
        /// <summary>
        /// Returns the first property whose name or any AKA value equals the section, ignoring
        /// case.
        /// </summary>
        private Property GetPropertyByName(Entity entity, string pathSection)
        {
            foreach (Property prop in entity.Properties)
            {
                if (prop.Name.Equals(pathSection, StringComparison.OrdinalIgnoreCase))
                {
                    return prop;
                }
                else if (prop.Aka != null)
                {
                    foreach (AKA aka in prop.Aka)
                    {
                        if (aka != null)
                        {
                            if (aka.Value != null && aka.Value.Equals(pathSection, StringComparison.OrdinalIgnoreCase))
                            {
                                return prop;
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Scans properties in order. An exact name match wins; otherwise a property with a known
        /// structure is searched recursively; otherwise the property's AKA values are tried. A
        /// structure hit on an earlier property therefore beats an AKA hit on a later one.
        /// </summary>
        private CommonField GetCommonFieldPropertyByName(CommonField parentCommonField, string pathSection)
        {
            Entity entity = parentCommonField.Entity;
            if( entity == null)
            {
                return null;
            }
            foreach (Property prop in entity.Properties)
            {
                if (prop.Name.Equals(pathSection, StringComparison.OrdinalIgnoreCase))
                {
                    return new CommonField() { Entity = entity, Property = prop };
                }
                else if (prop.Structure != null && Structures.ContainsKey(prop.Structure))
                {
                    CommonField structureCommonField = new CommonField() { Entity = Structures[prop.Structure] };
                    structureCommonField = GetCommonFieldPropertyByName(structureCommonField, pathSection);
                    if (structureCommonField != null)
                    {
                        // The recursion returned the inner property as Property, so it moves to
                        // StructureProperty, and the outer property and entity take its place; the
                        // use starts as the parent's.
                        structureCommonField.StructureProperty = structureCommonField.Property;
                        structureCommonField.Property = prop;
                        structureCommonField.Entity = entity;
                        structureCommonField.Use = parentCommonField.Use;
                        // An AKA of the outer property whose use or value equals the section sets
                        // the use, and a later match overwrites an earlier one.
                        foreach (AKA aa in prop.Aka ?? new List<AKA>())
                        {
                            if (aa != null && aa.Use != null)
                            {
                                if (aa.Use.Equals(pathSection, StringComparison.OrdinalIgnoreCase) ||
                                    aa.Value.Equals(pathSection, StringComparison.OrdinalIgnoreCase))
                                {
                                    structureCommonField.Use = aa.Use;
                                }
                            }
                        }
                        return structureCommonField;
                    }
                }
                if(prop.Aka != null)
                {
                    foreach (AKA aa in prop.Aka)
                    {
                        if (aa != null)
                        {
                            if (aa.Value != null && aa.Value.Equals(pathSection, StringComparison.OrdinalIgnoreCase))
                            {
                                // An AKA hit carries that AKA's use, which later selects a
                                // preferred name through GetPreferedNameOfUse.
                                return new CommonField() { Entity = entity, Property = prop, Use = aa.Use };
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Tries every entity's properties. If the section starts with an entity name, it also
        /// strips that prefix and any leading separators and retries, so "Patient_BirthDate"
        /// against entity "Patient" retries "BirthDate". Dictionary enumeration order decides which
        /// entity wins when several match.
        /// </summary>
        private CommonField GetCommonFieldPropertyByNameWithoutParent(string pathSection)
        {
            if (string.IsNullOrWhiteSpace(pathSection))
            {
                return null;
            }

            foreach (Entity entity in Entities.Values)
            {
                CommonField commonField = GetCommonFieldPropertyByName(new CommonField() { Entity = entity }, pathSection);
                if (commonField != null)
                {
                    return commonField;
                }

                // The length check guarantees a non-empty remainder after the entity name.
                if (pathSection.StartsWith(entity.Name, StringComparison.OrdinalIgnoreCase)
                    && pathSection.Length > entity.Name.Length)
                {
                    string suffix = pathSection.Substring(entity.Name.Length).TrimStart('_', '-', ' ', '.');
                    if (!string.IsNullOrWhiteSpace(suffix))
                    {
                        commonField = GetCommonFieldPropertyByName(new CommonField() { Entity = entity }, suffix);
                        if (commonField != null)
                        {
                            return commonField;
                        }
                    }
                }
            }

            return null;
        }

        private Entity GetEntityByName(string pathSection)
        {
            if (Entities.TryGetValue(pathSection, out Entity entity))
            {
                return entity;
            }

            foreach (Entity e in Entities.Values)
            {
                if (e.Aka != null)
                {
                    foreach (AKA aa in e.Aka)
                    {
                        if (aa.Value.Equals(pathSection, StringComparison.OrdinalIgnoreCase))
                        {
                            return e;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Tries the exact key through the case-insensitive dictionary first, then the first entity
        /// with an AKA value equal to the section, and wraps the result as an entity-only
        /// CommonField.
        /// </summary>
        private CommonField GetCommonFieldEntityByName(string pathSection)
        {
            if (Entities.TryGetValue(pathSection, out Entity entity))
            {
                return new CommonField() { Entity = entity };
            }

            foreach (Entity e in Entities.Values)
            {
                if (e.Aka != null)
                {
                    foreach (AKA aa in e.Aka)
                    {
                        if (aa.Value.Equals(pathSection, StringComparison.OrdinalIgnoreCase))
                        {
                            return new CommonField() { Entity = e };
                        }
                    }
                }
            }
            return null;
        }
    }


    public class Entity
    {
        /// <summary>
        /// Sets each property's ParentEntity back-reference, which Property.ToString and
        /// GetByHL7Path rely on to reach the owning entity.
        /// </summary>
        public Entity(string name, int id, List<AKA> aka, List<Property> properties)
        {
            this.Name = name;
            this.Id = id;
            this.Aka = aka;
            this.Properties = properties;
            foreach (Property p in properties)
            {
                p.ParentEntity = this;
            }
        }

        public string Name { get; set; }

        public int Id { get; set; }

        public List<AKA> Aka { get; set; } = new List<AKA>();

        public List<Property> Properties { get; set; }

        public override string ToString()
        {
            return this.Name;
        }
    }

    public class Property
    {
        public Property(string name, int id, List<AKA> aka, string structure, List<string> alternativeStructure)
        {
            this.Name = name;
            this.Id = id;
            this.Aka = aka;
            this.Structure = structure;
            this.AlternativeStructure = alternativeStructure;
        }

        public string Name { get; set; }

        public int Id { get; set; }

        public List<AKA> Aka { get; set; } = new List<AKA>();

        public string Structure { get; set; }

        public List<String> AlternativeStructure { get; set; }

        /// <summary>
        /// Kept out of JSON because it points back to the owner; Json.NET builds each Entity
        /// through its parameterised constructor, which restores the link.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public Entity ParentEntity { get; set; }

        public override string ToString()
        {
            return this.ParentEntity.Name + "." + Name;
        }

        /// <summary>
        /// Finds the first AKA whose use equals the given one, ignoring case, and returns its
        /// preferred name. If that first match has no preferred name the search stops with null,
        /// even if a later AKA with the same use has one.
        /// </summary>
        public string GetPreferedNameOfUse(string use)
        {
            if(this.Aka != null && this.Aka.Count > 0)
            {
                foreach (AKA aka in this.Aka)
                {
                    if (aka.Use != null)
                    {
                        if (aka.Use.Equals(use, StringComparison.OrdinalIgnoreCase))
                        {
                            if (!string.IsNullOrEmpty(aka.PreferedName))
                            {
                                return aka.PreferedName;
                            }
                            break;
                        }
                    }
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Index entry pairing a catalogue property with an HL7 type name and, for field index entries,
    /// the use column.
    /// </summary>
    public class PropertyType
    {
        public PropertyType(Property property, string hL7Type)
        {
            this.Property = property;
            this.HL7Type = hL7Type;
        }

        public PropertyType(Property property, string hL7Type, string use)
        {
            this.Property = property;
            this.HL7Type = hL7Type;
            this.Use = use;
        }

        public Property Property { get; set; }
        public string HL7Type { get; set; }

        public string Use { get; set; }

        public override string ToString()
        {
            string useSpace = "";
            if (!String.IsNullOrEmpty(Use))
            {
                useSpace = " ";
            }
            // Use "Home", property "Phone" and type "XTN" give "Home Phone -> XTN"; without a use
            // the leading space is dropped.
            return $"{Use}{useSpace}{Property.Name} -> {HL7Type}";
        }
    }
}
