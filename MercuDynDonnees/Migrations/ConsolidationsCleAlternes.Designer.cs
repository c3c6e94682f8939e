namespace MercuDynDonnees.Migrations
{
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.1.3-40302")]
    public sealed partial class ConsolidationsCleAlternes : IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(ConsolidationsCleAlternes));

        string IMigrationMetadata.Id => "201601040000000_ConsolidationsCleAlternes";

        string IMigrationMetadata.Source => null;

        string IMigrationMetadata.Target => Resources.GetString("Target");
    }
}
