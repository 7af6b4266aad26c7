/*
 * Declares one asynchronous reconcile operation returning a QencodeReconcileResult.
 */
namespace Bellenor.Umbraco.Qencode.Core.Migrations;

public interface IQencodeVideoMediaTypeReconciler
{
    Task<QencodeReconcileResult> ReconcileAsync();
}
