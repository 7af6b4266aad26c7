/*
 * Tests three Umbraco integration points: the migration that creates the Qencode data types, the
 * media URL provider that serves transcoded URLs, and the video picker value converter. Umbraco
 * services are substituted, and a list of created data types stands in for the database so that
 * repeated migration runs can see what earlier runs made.
 */
using System.Reflection;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Models.PublishedContent;
using Umbraco.Cms.Core.PropertyEditors;
using Umbraco.Cms.Core.Serialization;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Services.OperationStatus;
using Umbraco.Cms.Infrastructure.Migrations;
using Bellenor.Umbraco.Qencode.Core.Extensions;
using Bellenor.Umbraco.Qencode.Core.Migrations;
using Bellenor.Umbraco.Qencode.Core.Providers;
using Bellenor.Umbraco.Qencode.Core.ValueConverters;

namespace Bellenor.Umbraco.Qencode.Core.Tests;

public class UmbracoPartsTests
{
    /// <summary>
    /// MigrateAsync is non-public, so it is invoked through reflection; VideoMediaTypeTests reuses
    /// this helper.
    /// </summary>
    internal static Task Migrate(AsyncMigrationBase migration)
        => (Task)typeof(AsyncMigrationBase).GetMethod("MigrateAsync", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(migration, null)!;

    [Fact]
    public async Task DataTypesMigration_CreatesTheThreeDataTypesOnceOnTheirKeys()
    {
        var created = new List<IDataType>();
        var dataTypes = Substitute.For<IDataTypeService>();
        // Every lookup reads the created list, so the second migration run finds the data types
        // from the first run.
        dataTypes.GetAsync(default(Guid)).ReturnsForAnyArgs(ci => created.FirstOrDefault(d => d.Key == ci.Arg<Guid>()));
        dataTypes.GetByEditorUiAlias(default!).ReturnsForAnyArgs(ci => created.Where(d => d.EditorUiAlias == ci.Arg<string>()));
        dataTypes.GetByEditorAliasAsync(default(string)!).ReturnsForAnyArgs(ci => created.Where(d => d.EditorAlias == ci.Arg<string>()));
        dataTypes.CreateAsync(default!, default).ReturnsForAnyArgs(ci =>
        {
            created.Add(ci.Arg<IDataType>());
            return Attempt.SucceedWithStatus(DataTypeOperationStatus.Success, ci.Arg<IDataType>());
        });
        // Only the PlainJson and ImageCropper editors are registered.
        var editors = new PropertyEditorCollection(new DataEditorCollection(() =>
            new[] { Constants.PropertyEditors.Aliases.PlainJson, Constants.PropertyEditors.Aliases.ImageCropper }.Select(alias =>
            {
                var editor = Substitute.For<IDataEditor>();
                editor.Alias.Returns(alias);
                return editor;
            })));

        // Running the migration twice checks that it is idempotent: the second run must create
        // nothing.
        for (int run = 0; run < 2; run++)
        {
            await Migrate(new AddQencodeDataTypesMigration(
                Substitute.For<IMigrationContext>(), dataTypes, editors, Substitute.For<IConfigurationEditorJsonSerializer>(), Fakes.Log<AddQencodeDataTypesMigration>()));
        }

        Assert.Equal(3, created.Count);
        Assert.Equal("Bellenor.Qencode.VideoManager", created.Single(d => d.Key == AddQencodeDataTypesMigration.VideoManagerDataTypeKey).EditorUiAlias);
        Assert.Equal("Bellenor.Qencode.VideoPicker", created.Single(d => d.Key == AddQencodeDataTypesMigration.VideoPickerDataTypeKey).EditorUiAlias);
        var poster = created.Single(d => d.Key == AddQencodeDataTypesMigration.PosterDataTypeKey);
        Assert.Equal(("Qencode Poster", Constants.PropertyEditors.Aliases.ImageCropper), (poster.Name, poster.EditorAlias));
        // The crops configuration is serialized so that each crop alias can be found as text.
        var crops = System.Text.Json.JsonSerializer.Serialize(poster.ConfigurationData["crops"]);
        Assert.All(["16x9", "4x3", "1x1"], alias => Assert.Contains($"\"alias\":\"{alias}\"", crops));
    }

    [Fact]
    public void MediaUrlProvider_GivesTheTranscodedUrlOfACompleteVideoOnly()
    {
        var provider = new QencodeMediaUrlProvider();
        var current = new Uri("https://site.test/page");
        var complete = Fakes.Published(new() { ["qencodeStatus"] = "completed", ["qencodePrimaryUrl"] = "/media/a/clip-1080p.mp4" });

        // Relative mode returns the stored URL unchanged, and absolute mode resolves it against
        // the current page Uri.
        Assert.Equal("/media/a/clip-1080p.mp4", provider.GetMediaUrl(complete, "umbracoFile", UrlMode.Relative, null, current)!.Url!.ToString());
        Assert.Equal("https://site.test/media/a/clip-1080p.mp4", provider.GetMediaUrl(complete, "umbracoFile", UrlMode.Absolute, null, current)!.Url!.ToString());
        // A video that is not yet completed gets no URL from this provider.
        Assert.Null(provider.GetMediaUrl(Fakes.Published(new() { ["qencodeStatus"] = "transcoding", ["qencodePrimaryUrl"] = "/x.mp4" }), "umbracoFile", UrlMode.Default, null, current));
        // The extra "Image" argument makes an item of another media type, which gets no URL even
        // though it is completed and has a primary URL.
        Assert.Null(provider.GetMediaUrl(Fakes.Published(new() { ["qencodeStatus"] = "completed", ["qencodePrimaryUrl"] = "/x.mp4" }, "Image"), "umbracoFile", UrlMode.Default, null, current));
    }

    [Fact]
    public void PickerConverter_ConvertsPickerPropertiesOnly()
    {
        var converter = new QencodeVideoPickerValueConverter();
        var picker = Substitute.For<IPublishedPropertyType>();
        picker.EditorUiAlias.Returns("Bellenor.Qencode.VideoPicker");
        var owner = Substitute.For<IPublishedElement>();

        // Conversion runs in two stages, source to intermediate and then intermediate to object,
        // the same order Umbraco uses.
        var value = converter.ConvertIntermediateToObject(owner, picker, PropertyCacheLevel.Element,
            converter.ConvertSourceToIntermediate(owner, picker, """{"mediaKey":"abc","loop":true}""", false), false);

        Assert.True(converter.IsConverter(picker));
        Assert.False(converter.IsConverter(Substitute.For<IPublishedPropertyType>()));
        // ShowControls is true although the JSON omits it, so it defaults to true.
        Assert.Equal(("abc", true, true), (((QencodeVideoPickerValue)value!).MediaKey, ((QencodeVideoPickerValue)value!).Loop, ((QencodeVideoPickerValue)value!).ShowControls));
        // Malformed JSON gives a null intermediate instead of an exception.
        Assert.Null(converter.ConvertSourceToIntermediate(owner, picker, "{broken", false));
    }
}
