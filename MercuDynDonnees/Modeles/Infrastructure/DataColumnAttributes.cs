using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;
using Dapper.Contrib.Extensions;

namespace MercuDynDonnees.Modeles.Infrastructure
{
    /// <summary>
    /// The base type for mapping Azure Mobile Services compatible entities to a SQL table.
    /// Defines [Id], [CreatedAt], [UpdatedAt], [Version] and [Deleted] columns.
    /// </summary>
    [Serializable]
    [DataContract]
    public class MyEntityData
    {
        /// <summary>
        /// An identifier for the entity.
        /// </summary>
        [DataMember]
        [System.ComponentModel.DataAnnotations.Key]
        [TableColumn(TableColumnType.Id)]
        public string Id { get; set; }

        /// <summary>
        /// Timestamp set by the table during an UPDATE or INSERT.
        /// </summary>
        [TableColumn(TableColumnType.Version)]       
        [Timestamp]
        [Write(false)]
        [SkipTracking]
        public byte[] Version { get; set; }

        /// <summary>
        /// Timestamp set on INSERT by the table.
        /// </summary>
        [TableColumn(TableColumnType.CreatedAt)]
        [DatabaseGenerated(DatabaseGeneratedOption.Computed)]
        [Index(IsClustered = true)]
        [Write(false)]
        public DateTimeOffset? CreatedAt { get; set; }

        /// <summary>
        /// Timestamp set on each UPDATE or INSERT by the table.
        /// </summary>
        [TableColumn(TableColumnType.UpdatedAt)]
        [DatabaseGenerated(DatabaseGeneratedOption.Computed)]
        [Write(false)]
        public DateTimeOffset? UpdatedAt { get; set; }

        /// <summary>
        /// Indicates whether this instance is deleted/obsolete.
        /// </summary>
        [TableColumn(TableColumnType.Deleted)]
        [DefaultValue(0)]
        [DataMember]
        public bool Deleted { get; set; }
    }

    /// <summary>
    /// Used to designate the type of a table column.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
    public sealed class TableColumnAttribute : Attribute
    {
        /// <summary>
        /// Exposed through TableColumnAnnotation so every lookup of the flag uses one fixed name.
        /// </summary>
        private const string AnnotationName = "ServiceTableColumn";

        /// <summary>
        /// Initializes a new instance of the TableColumnAttribute class.
        /// </summary>
        /// <param name="columnType">The column type</param>
        public TableColumnAttribute(TableColumnType columnType)
        {
            // The column type is fixed at construction and has a private setter, so one property
            // keeps a single column role.
            this.ColumnType = columnType;
        }

        /// <summary>
        /// Gets the column type.
        /// </summary>
        public TableColumnType ColumnType { get; private set; }

        /// <summary>
        /// Gets the annotation name used for flagging properties.
        /// </summary>
        public static string TableColumnAnnotation
        {
            get { return AnnotationName; }
        }
    }

    /// <summary>
    /// Enumeration of known table column types
    /// </summary>
    public enum TableColumnType
    {
        /// <summary>
        /// The created at
        /// </summary>
        CreatedAt,

        /// <summary>
        /// The deleted
        /// </summary>
        Deleted,

        /// <summary>
        /// The identifier
        /// </summary>
        Id,

        /// <summary>
        /// The updated at
        /// </summary>
        UpdatedAt,

        /// <summary>
        /// The version
        /// </summary>
        Version,

        /// <summary>
        /// Mergeable and DeletedPersoUser extend the standard column set; the enum's numeric values
        /// follow declaration order, so inserting members earlier would shift them.
        /// </summary>
        Mergeable,

        DeletedPersoUser
    }
}
