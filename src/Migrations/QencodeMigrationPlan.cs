/*
 * Declares the ordered migration steps Umbraco runs for the Qencode package, each step reached
 * under a named state.
 */
using Umbraco.Cms.Infrastructure.Migrations;

namespace Bellenor.Umbraco.Qencode.Core.Migrations;

public class QencodeMigrationPlan : MigrationPlan
{
    public QencodeMigrationPlan() : base("Bellenor.Qencode")
    {
        // Umbraco records each reached state, so an install resumes after its last one; a
        // migration type listed again under a new state name runs again there.
        From(string.Empty)
            .To<AddQencodeDataTypesMigration>("qencode-data-types-1")
            .To<AddQencodeVideoMediaTypeMigration>("qencode-video-media-type-1")
            .To<AlignQencodeDataTypeKeysMigration>("qencode-data-type-keys-1")
            .To<AlignQencodeMediaTypeKeysMigration>("qencode-media-type-keys-1")
            .To<AlignQencodeMediaTypeKeysMigration>("qencode-media-type-keys-2")
            .To<AddQencodeVideoMediaTypeMigration>("qencode-local-renditions-1");
    }
}
