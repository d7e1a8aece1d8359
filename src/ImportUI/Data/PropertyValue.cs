/*
 * Models job and table section settings as property/value entries that carry a node type, with
 * simple fields written as XML attributes. TablePropertyValue also keeps a dictionary of extension
 * properties, and its IsExpression flag is stored in that dictionary. JobConfiguration and
 * SectionConfiguration each pair one head entry with a list of entries. Their string indexers
 * return the first plain setting with a given name and skip item-type entries, while
 * GetAllPropertyValuesByType returns entries of one node type.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using LANNOLOR.Services.GIS;

namespace LANNOLOR.Amelia.Tools.ImportUI.Data
{
    /// <summary>
    /// JobPropertyValue
    /// </summary>
    [Serializable]
    public class JobPropertyValue
    {
        /// <summary>
        /// Property
        /// </summary>
        [XmlAttribute("property")]
        public string Property
        {
            get; set;
        }

        /// <summary>
        /// Value
        /// </summary>

        [XmlAttribute("value")]
        public string Value
        {
            get; set;
        }

        /// <summary>
        /// JobNodeType
        /// </summary>
        [XmlAttribute("jobNodeType")]
        public JobNodeType JobNodeType
        {
            get; set;
        }

       
    }
   

    /// <summary>
    /// PropertyValue
    /// </summary>
    [Serializable]
    public class TablePropertyValue
    {
        public TablePropertyValue()
        {
            // Created here so that IsExpression and the indexer start from an empty, non-null
            // dictionary.
            TableNodeProperties = new SerializableDictionary<string, object>();
        }

        /// <summary>
        /// Property
        /// </summary>
        [XmlAttribute("property")]
        public string Property
        {
            get; set;
        }

        /// <summary>
        /// Value
        /// </summary>

        [XmlAttribute("value")]
        public string Value
        {
            get; set;
        }

        /// <summary>
        /// Has no XmlAttribute, so it is not written as an attribute like the other members; it
        /// holds extension values keyed by TableNodeExtensionPropertyConstString names.
        /// </summary>
        public SerializableDictionary<string, object> TableNodeProperties
        {
            get; set;
        }


        [XmlAttribute("tableNodeType")]
        public TableNodeType TableNodeType
        {
            get; set;
        }

        /// <summary>
        /// IsExpression
        /// </summary>
        [XmlIgnore]
        public bool IsExpression
        {
            get
            {
                object value;
                var found = this.TableNodeProperties.TryGetValue(TableNodeExtensionPropertyConstString.IsExpression, out value);
                // A missing key means false, so a new instance reports false without any entry.
                if (!found)
                {
                    return false;
                }
                // The stored value is unboxed directly, so any non-bool value under this key
                // throws InvalidCastException.
                return (bool)value;
            }
            set
            {
                // Setting false removes the key instead of storing false, so "false" and "absent"
                // are the same state.
                if (!value)
                {
                    if (this.TableNodeProperties.ContainsKey(TableNodeExtensionPropertyConstString.IsExpression))
                    {
                        this.TableNodeProperties.Remove(TableNodeExtensionPropertyConstString.IsExpression);
                    }
                    return;
                }

                // Add is used only when the key is absent; otherwise the existing entry is
                // overwritten with true.
                if (!this.TableNodeProperties.ContainsKey(TableNodeExtensionPropertyConstString.IsExpression))
                {
                    this.TableNodeProperties.Add(TableNodeExtensionPropertyConstString.IsExpression, value);
                }
                else
                {
                    this.TableNodeProperties[TableNodeExtensionPropertyConstString.IsExpression] = value;
                }

            }
        }


        [XmlIgnore]
        public object this[string extensionProp]
        {
            get
            {
                object value = null;
                // A null name short-circuits before TryGetValue, and a missing key also yields
                // null, so a stored null and an absent key look the same to callers.
                var found = extensionProp != null && this.TableNodeProperties.TryGetValue(extensionProp, out value);
                return found ? value : null;
            }
        }



    }

    /// <summary>
    /// job config
    /// </summary>
    [Serializable]
    public class JobConfiguration
    {
        /// <summary>
        /// The head entry is kept apart from JobProps and is not searched by the indexer.
        /// </summary>
        public JobPropertyValue Job { get; set; }

        private List<JobPropertyValue> _jobProps = new List<JobPropertyValue>();

        public List<JobPropertyValue> JobProps
        {
            get
            {
                return _jobProps;
            }
            // Replaces the whole list, and the indexer reads the field, so it sees the new list at
            // once.
            set
            {
                _jobProps = value;
            }
        }

        [XmlIgnore]
        public JobPropertyValue this[string property]
        {
            get
            {
               // Find returns the first match or null; for example, if a VariableItem named
               // "Source" comes before a plain "Source" entry, the plain one is returned.
               return this._jobProps.Find(x => x.Property == property && x.JobNodeType != JobNodeType.TopologyItem && x.JobNodeType != JobNodeType.VariableItem); 
            }

        }

    }

    [Serializable]
    public class SectionConfiguration
    {
        public TablePropertyValue Section { get; set; }

        private List<TablePropertyValue> _sectionProps = new List<TablePropertyValue>();

        public List<TablePropertyValue> SectionProps
        {
            get
            {
                return _sectionProps;
            }
            set
            {
                _sectionProps = value;
            }
        }

        [XmlIgnore]
        public TablePropertyValue this[string property]
        {
            get
            {
                // Skips AssignmentItem entries, so assignment rows sharing a name with a section
                // setting never shadow it.
                return this._sectionProps.Find(x => x.Property == property && x.TableNodeType != TableNodeType.AssignmentItem);
            }

        }


        public List<TablePropertyValue> GetAllPropertyValuesByType(TableNodeType type)
        {
            // FindAll returns a new list in stored order, empty when no entry has that type.
            return this._sectionProps.FindAll(x => x.TableNodeType == type);
        }
    }




}
