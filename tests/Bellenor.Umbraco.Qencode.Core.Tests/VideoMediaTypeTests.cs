using Microsoft.Extensions.Options;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Configuration.Models;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Services.OperationStatus;
using Umbraco.Cms.Core.Strings;
using Umbraco.Cms.Infrastructure.Migrations;
using Bellenor.Umbraco.Qencode.Core.Migrations;
using Bellenor.Umbraco.Qencode.Core.Services;

namespace Bellenor.Umbraco.Qencode.Core.Tests;

/// <summary>The Video media type as the migrations seed it and the reconciler keeps it.</summary>
public class VideoMediaTypeTests
{
    /// <summary>
    /// A real DefaultShortStringHelper is used because MediaType and PropertyType need it to build
    /// aliases.
    /// </summary>
    private static readonly IShortStringHelper Strings = new DefaultShortStringHelper(Options.Create(new RequestHandlerSettings()));
    private readonly IDataTypeService _dataTypes = Substitute.For<IDataTypeService>();
    private readonly IMediaTypeService _mediaTypes = Substitute.For<IMediaTypeService>();
    /// <summary>
    /// A real MediaType lets the migration and the reconciler change actual groups and properties,
    /// which the tests then inspect.
    /// </summary>
    private readonly MediaType _video = new(Strings, -1) { Alias = "umbracoMediaVideo", Name = "Video" };

    public VideoMediaTypeTests()
    {
        static IDataType DataType(int id, string name, string editorAlias, string? uiAlias = null)
        {
            var dataType = Substitute.For<IDataType>();
            dataType.Id.Returns(id);
            dataType.HasIdentity.Returns(true);
            dataType.Name.Returns(name);
            dataType.EditorAlias.Returns(editorAlias);
            dataType.EditorUiAlias.Returns(uiAlias);
            return dataType;
        }

        var textstring = DataType(1, "Textstring", "Umbraco.TextBox");
        // Every key lookup returns the textstring data type, which every seeded property and every
        // test property uses.
        _dataTypes.GetAsync(Arg.Any<Guid>()).Returns(textstring);
        IDataType manager = DataType(2, "Manager", "Umbraco.Plain.Json", "Bellenor.Qencode.VideoManager");
        IDataType poster = DataType(3, "Qencode Poster", "Umbraco.ImageCropper");
        // The manager and poster data types can be found only through these two lookups.
        _dataTypes.GetByEditorUiAlias("Bellenor.Qencode.VideoManager").Returns([manager]);
        _dataTypes.GetByEditorAliasAsync("Umbraco.ImageCropper").Returns([poster]);

        // Core's Video type: its file properties in a "video" group.
        foreach (string alias in new[] { "umbracoFile", "umbracoExtension", "umbracoBytes" })
        {
            _video.AddPropertyType(new PropertyType(Strings, textstring, alias) { Name = alias }, "video", "Video");
        }

        _mediaTypes.UpdateAsync(default!, default).ReturnsForAnyArgs(Attempt.Succeed(ContentTypeOperationStatus.Success));
        // Looking up the video alias always returns the one shared instance. "File" and "Image"
        // return a new substitute with a random key on every call, and any other alias returns
        // null.
        _mediaTypes.Get(Arg.Any<string>()).Returns(ci => ci.Arg<string>() switch
        {
            "umbracoMediaVideo" => _video,
            "File" or "Image" => ChildType(ci.Arg<string>()),
            _ => null,
        });
    }

    private static IMediaType ChildType(string alias)
    {
        var type = Substitute.For<IMediaType>();
        type.Alias.Returns(alias);
        type.Key.Returns(Guid.NewGuid());
        return type;
    }

    private Task Seed() => UmbracoPartsTests.Migrate(new AddQencodeVideoMediaTypeMigration(
        Substitute.For<IMigrationContext>(), _dataTypes, _mediaTypes, Strings, Fakes.Log<AddQencodeVideoMediaTypeMigration>()));

    private Task<QencodeReconcileResult> Reconcile() => new QencodeVideoMediaTypeReconciler(
        _dataTypes, _mediaTypes, Strings, Fakes.Log<QencodeVideoMediaTypeReconciler>()).ReconcileAsync();

    [Fact]
    public async Task SeededTypeIsReconciledOnceThenLeftAlone()
    {
        await Seed();
        int seededProperties = _video.PropertyTypes.Count();
        // Seeding a second time adds no properties.
        await Seed();

        Assert.Equal(seededProperties, _video.PropertyTypes.Count());
        // Property keys are fixed through PropertyKeysByAlias, and the SEO group is nested under
        // video as "video/seo".
        Assert.Equal(AddQencodeVideoMediaTypeMigration.PropertyKeysByAlias["qencodeStatus"], _video.PropertyTypes.Single(p => p.Alias == "qencodeStatus").Key);
        Assert.Equal(AddQencodeVideoMediaTypeMigration.SeoGroupKey, _video.PropertyGroups["video/seo"].Key);

        // Clearing earlier calls makes Received(1) below count only the reconcile runs.
        _mediaTypes.ClearReceivedCalls();
        var first = await Reconcile();
        var second = await Reconcile();

        // After seeding, an empty "video/qencode" group is still present, and the first reconcile
        // removes it.
        Assert.Contains("removed empty obsolete group 'video/qencode'", first.Repairs);
        Assert.Contains("allowed media type 'Image' as a child of Video", first.Repairs);
        Assert.Equal("video", _video.PropertyGroups.Single(g => g.PropertyTypes!.Contains("qencodeModes")).Alias);
        Assert.True(second.Applicable);
        Assert.False(second.WasRepaired);
        // UpdateAsync runs once over both reconcile runs: the second run finds nothing to repair
        // and saves nothing.
        await _mediaTypes.Received(1).UpdateAsync(_video, Constants.Security.SuperUserKey);
    }

    [Fact]
    public async Task DriftIsRepaired()
    {
        await Seed();
        await Reconcile();
        // Four kinds of drift are introduced: a renamed group, a changed property key, a moved
        // property and removed properties, plus cleared child types.
        _video.PropertyGroups["qencode"].Alias = "qencodeRenamed";
        _video.PropertyTypes.Single(p => p.Alias == "videoName").Key = Guid.NewGuid();
        _video.MovePropertyType("qencodeStatus", "video");
        _video.RemovePropertyType("captionsFile");
        _video.RemovePropertyType("qencodePoster");
        _video.AllowedContentTypes = [];
        IDataType poster = (await _dataTypes.GetByEditorAliasAsync("Umbraco.ImageCropper")).Single();
        IDataType coreCropper = Substitute.For<IDataType>();
        coreCropper.Name.Returns("Image Cropper");
        // The core cropper is listed first, yet the re-added qencodePoster must use the Qencode
        // Poster data type.
        _dataTypes.GetByEditorAliasAsync("Umbraco.ImageCropper").Returns([coreCropper, poster]);

        var repairs = (await Reconcile()).Repairs;

        Assert.Contains("renamed group 'qencodeRenamed' -> 'qencode'", repairs);
        Assert.Contains(repairs, r => r.StartsWith("pinned key of property 'videoName'"));
        Assert.Contains("moved property 'qencodeStatus' from 'video' to 'qencode'", repairs);
        Assert.Contains("added property 'captionsFile' to 'video/seo'", repairs);
        Assert.Equal(poster.Id, _video.PropertyTypes.Single(p => p.Alias == "qencodePoster").DataTypeId);
        Assert.Contains("allowed media type 'File' as a child of Video", repairs);
        // One repair pass leaves nothing for the next pass to fix.
        Assert.False((await Reconcile()).WasRepaired);
    }

    [Fact]
    public async Task ObsoleteGroupsAreRemovedOnlyWhenEmpty()
    {
        await Seed();
        await Reconcile();
        // The old SEO group stays empty, while "video/qencode" gets a property of its own.
        _video.AddPropertyGroup("video/seoMetadata", "SEO (old)");
        _video.AddPropertyType(new PropertyType(Strings, await _dataTypes.GetAsync(Guid.Empty), "editorNotes") { Name = "Notes" }, "video/qencode", "Qencode");

        var repairs = (await Reconcile()).Repairs;

        // Only the empty group is removed; the obsolete group that still holds a property stays.
        Assert.Equal(["removed empty obsolete group 'video/seoMetadata'"], repairs);
        Assert.True(_video.PropertyGroups.Contains("video/qencode"));
    }
}
