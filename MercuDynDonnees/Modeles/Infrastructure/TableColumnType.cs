/*
 * Tags a column's role as Id, Version, CreatedAt, UpdatedAt or Deleted, with None as zero.
 */
using System;

namespace MercuDynDonnees.Modeles.Infrastructure
{
    public enum TableColumnType
    {
        None = 0,
        Id = 1,
        Version = 2,
        CreatedAt = 3,
        UpdatedAt = 4,
        Deleted = 5
    }
}
