/*
 * Three outcomes, Replace, Skip or Stop, for an existing cell.
 */
namespace FeishuBatchAttachmentUploader {
enum ExistingCellChoice { Replace, Skip, Stop }
}
