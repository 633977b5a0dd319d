/*
 * Models a questionnaire from the server. Questions is a list of Question, and each Question has
 * Fields of several kinds (text, list, button, data set) whose Value holds the current answer.
 * Answers flattens these into a two-level dictionary: question Id, then field Id, then that
 * field's Value. Subclasses that redeclare Value store it in the base property, so this flattening
 * reads their values as well.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
    public class Questions : List<Question>
    {
        /// <summary>
        /// Builds a new Answers from the current field values on every read. Edits to the returned
        /// dictionary do not flow back into the fields.
        /// </summary>
        public  Answers Answers 
        {
            get { return new Answers(this); }
            
        }

    }

    public class Question
    {
        public Question()
        {
        }

        /// <summary>
        /// Used as a dictionary key in Answers, so equality is by the boxed value's Equals: a boxed
        /// int 1 and a boxed long 1 are different keys.
        /// </summary>
        public object Id { get; set; }
        public QuestionTypes Type { get; set; }
        public string Name { get; set; }
        public int Version { get; set; }
        public List<Field> Fields { get; set; }
    }
    public class Field
    {
        public Field()
        {
        }

        public object Id { get; set; }
        public string Name { get; set; }
        public FieldTypes Type { get; set; }
        public int ReadOnly { get; set; }
        public int EmptyAllowed { get; set; }
        public object Value { get; set; }
        public string Group { get; set; }
        [JsonProperty("private")]
        public bool Private { get; set; }
    }
    public class TextField : Field
    {
        public TextField()
        {
        }

        public InputTypes InputType { get; set; }
    }

    public class ListField : Field
    {
        public ListField()
        {
        }

        public List<ListFieldItem> Items { get; set; }
    }

    public class ButtonField : Field
    {
        public ButtonField()
        {
        }

        /// <summary>
        /// Typed view of the base Value, which holds it, so the answers built from a Field
        /// reference see the value the server sent.
        /// </summary>
        public new bool Value { get => base.Value is true; set => base.Value = value; }
    }
    public class ListFieldItem
    {
        public ListFieldItem()
        {
        }

        public string Name { get; set; }

        public object Value { get; set; }
    }

    public class DataSetField : Field
    {
        public DataSetField()
        {
        }

        public bool MultiSelect { get; set; }
        public bool CustomInput { get; set; }
        public bool Favorites { get; set; }
        public bool External { get; set; }
        public bool Paging { get; set; }
        public string DsReference { get; set; }
        /// <summary>
        /// Kept in the base Value, so the answer built from a Field reference reads this value.
        /// </summary>
        public new object Value { get => base.Value; set => base.Value = value; }
    }
    public class DataSetItem
    {
        public DataSetItem()
        {
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Favorite { get; set; }
        public bool Selected { get; set; }
        public object Value { get; set; }
    }

    [Serializable]
    public class Answers : Dictionary<object, Dictionary<object, object>>
    {
        /// <summary>
        /// For each question, adds a dictionary of field Id to Value. Dictionary.Add throws
        /// ArgumentException on a repeated question or field Id and ArgumentNullException on a null
        /// Id. A question with null Fields throws NullReferenceException.
        /// </summary>
        public Answers(List<Question> questions)
        {
            foreach (var item in questions)
            {
                var fieldsDictionary = new Dictionary<object, object>();
                foreach (var field in item.Fields)
                {
                    // Stores the base Value object, so ButtonField and DataSetField values arrive
                    // here through their base property.
                    fieldsDictionary.Add(field.Id, field.Value);
                }
                this.Add(item.Id, fieldsDictionary);
            }
        }

        public Answers()
        {
        }

        public Answers(int capacity) : base(capacity)
        {
        }

        public Answers(IEqualityComparer<object> comparer) : base(comparer)
        {
        }

        public Answers(IDictionary<object, Dictionary<object, object>> dictionary) : base(dictionary)
        {
        }

        public Answers(int capacity, IEqualityComparer<object> comparer) : base(capacity, comparer)
        {
        }

        public Answers(IDictionary<object, Dictionary<object, object>> dictionary, IEqualityComparer<object> comparer) : base(dictionary, comparer)
        {
        }

        /// <summary>
        /// Dictionary implements ISerializable, so this constructor is needed for a serialized
        /// Answers to be rebuilt.
        /// </summary>
        protected Answers(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
    }
}
