/*
 * Seven data type references; None is the zero default value.
 */
namespace Bellenor.Umbraco.Qencode.Core.Migrations;

public enum QencodeDataTypeRef
{
    None,
    Textstring,
    Textarea,
    DatePicker,
    Upload,
    VideoManager,
    Poster,
}
