/*
 * Reads database names from the EF Core model: a table name, bracketed with its schema when one is
 * set, and the column name of a selected property. FindEntityType returns null for a type that is
 * not in the model.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using System;
using System.Linq.Expressions;
using System.Reflection;

namespace TelemedicineDicomListener.Extensions
{
    public static class DbContextExtensions
    {
        public static string GetTableNameWithSchema<T>(this DbContext context) where T : class
        {
            IEntityType entityType = context.Model.FindEntityType(typeof(T));

            string schemaName = entityType.GetSchema();

            string tableName = entityType.GetTableName();

            // Schema "dbo" and table "Appointments" give "[dbo].[Appointments]"; without a schema,
            // the bare name is returned unbracketed.
            return string.IsNullOrEmpty(schemaName) ? tableName : $"[{schemaName}].[{tableName}]";
        }

        public static string GetColumnName<T>(this DbContext context, Expression<Func<T, object>> selectorExpression)
            where T : class
        {
            IEntityType entityType = context.Model.FindEntityType(typeof(T));

            string schema = entityType.GetSchema();
            string table = entityType.GetTableName();
            // Column names are resolved for a specific table, because one property can map to
            // different columns in different tables.
            StoreObjectIdentifier storeObjectIdentifier = StoreObjectIdentifier.Table(table, schema);

            // Gets the member from a selector such as x => x.StartsAt, unwrapping the object
            // conversion around value-type properties.
            MemberInfo propertyAccess = selectorExpression.GetMemberAccess();
            string propertyName = propertyAccess.Name;

            // get the entity property
            IProperty entityProperty = entityType.FindProperty(propertyName);

            string columnName = entityProperty.GetColumnName(in storeObjectIdentifier);

            // GetColumnName returns null when the property is not mapped to this table, and that
            // becomes an empty string here.
            return columnName ?? "";
        }

        
    }
}
