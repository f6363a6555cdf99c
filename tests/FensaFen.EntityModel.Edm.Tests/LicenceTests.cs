using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using FensaFen.Core;
using FensaFen.EntityModel.Edm.Metadata;
using FensaFen.Tests;
using Xunit;

namespace FensaFen.EntityModel.Edm.Tests {
  public class LicenceTests {
    /// <summary>
    /// With the full licence an 11-type model loads and OData is on; with only the Express code, 10
    /// types is the most that loads and OData is off.
    /// </summary>
    [Fact]
    public void ExpressLimitAndODataEnabledFollowTheLicenceState() {
      // The finally restores the full licence, so later tests in this process never run under
      // Express.
      try {
        LicenseState.SetLicensed();
        Assert.True(EdmxTests.LoadShop().Csdl.ODataEnabled);
        // ModelOf(11) gives types T0 to T10, so every type must come through the load.
        Assert.Equal(11, Load(ModelOf(11)).Csdl.EntityTypes.Count());

        LicensedAs("EnterpriseWinClient", "Express");
        Assert.False(EdmxTests.LoadShop().Csdl.ODataEnabled);
        Assert.Equal(10, Load(ModelOf(10)).Csdl.EntityTypes.Count());
        // One type over the limit makes the load throw instead of dropping types.
        Assert.Throws<FensaFenLicenseException>(() => Load(ModelOf(11)));
      } finally {
        LicenseState.SetLicensed();
      }
    }

    /// <summary>
    /// The state a passed check of a key with these authorization codes leaves (as
    /// <see cref="LicenseState.SetLicensed"/>, with other codes).
    /// </summary>
    private static void LicensedAs(params string[] codes) {
      // The full licence is set first so the rest of the state matches a passed check; only the
      // key info is replaced after it.
      LicenseState.SetLicensed();
      var core = typeof(FensaFenConfig).Assembly;
      var codeType = core.GetType("FensaFen.Core.AuthorizationCode", true);
      // The codes are flag values added into one enum value, so naming a code twice would count it
      // twice.
      var code = Enum.ToObject(codeType, codes.Sum(c => (int)Enum.Parse(codeType, c)));
      // Built through a non-public constructor, with an expiry one year from today.
      var keyInfo = Activator.CreateInstance(core.GetType("FensaFen.Core.ProductKeyInfo", true),
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { code, DateTime.Today.AddYears(1), 10 }, null);
      var authHelperType = core.GetType("FensaFen.Core.AuthHelper", true);
      // Instance is static, so it is read with a null target.
      var authHelper = authHelperType.GetProperty("Instance").GetValue(null, null);
      authHelperType.GetProperty("ProductKeyInfo").SetValue(authHelper, keyInfo, null);
    }

    /// <summary>
    /// The errors are discarded; a load over the licence limit is seen only as a thrown exception.
    /// </summary>
    private static EdmxWrapper Load(string edmxFile) {
      IEnumerable<CompilerError> errors;
      return EdmxWrapper.LoadFrom(edmxFile, out errors);
    }

    /// <summary>An .edmx file of <paramref name="count"/> unrelated entity types T0, T1, ...</summary>
    private static string ModelOf(int count) {
      // The names run T0 to T(count-1), and a count of 0 gives a model with no types.
      var names = Enumerable.Range(0, count).Select(i => "T" + i).ToList();
      // The helper concatenates one XML fragment per name, in the same order for every section.
      Func<Func<string, string>, string> each = f => string.Concat(names.Select(f));
      var xml = @"<edmx:Edmx Version='3.0' xmlns:edmx='http://schemas.microsoft.com/ado/2009/11/edmx'><edmx:Runtime>
<edmx:StorageModels><Schema Namespace='M.Store' Provider='System.Data.SqlClient' ProviderManifestToken='2008' xmlns='http://schemas.microsoft.com/ado/2009/11/edm/ssdl'>
<EntityContainer Name='MStore'>" + each(n => "<EntitySet Name='" + n + "' EntityType='M.Store." + n + "' />") + "</EntityContainer>"
        + each(n => "<EntityType Name='" + n + "'><Key><PropertyRef Name='Id' /></Key><Property Name='Id' Type='int' Nullable='false' /></EntityType>")
        + @"</Schema></edmx:StorageModels>
<edmx:ConceptualModels><Schema Namespace='M' xmlns='http://schemas.microsoft.com/ado/2009/11/edm'><EntityContainer Name='MEntities'>"
        + each(n => "<EntitySet Name='" + n + "s' EntityType='M." + n + "' />") + "</EntityContainer>"
        + each(n => "<EntityType Name='" + n + "'><Key><PropertyRef Name='Id' /></Key><Property Name='Id' Type='Int32' Nullable='false' /></EntityType>")
        + @"</Schema></edmx:ConceptualModels>
<edmx:Mappings><Mapping Space='C-S' xmlns='http://schemas.microsoft.com/ado/2009/11/mapping/cs'><EntityContainerMapping StorageEntityContainer='MStore' CdmEntityContainer='MEntities'>"
        + each(n => "<EntitySetMapping Name='" + n + "s'><EntityTypeMapping TypeName='M." + n + "'><MappingFragment StoreEntitySet='" + n + "'><ScalarProperty Name='Id' ColumnName='Id' /></MappingFragment></EntityTypeMapping></EntitySetMapping>")
        + "</EntityContainerMapping></Mapping></edmx:Mappings></edmx:Runtime></edmx:Edmx>";
      // The file name depends only on count, so calls with the same count overwrite one file,
      // which stays in the temp folder.
      var file = Path.Combine(Path.GetTempPath(), "edm-model-" + count + ".edmx");
      File.WriteAllText(file, xml);
      return file;
    }
  }
}
