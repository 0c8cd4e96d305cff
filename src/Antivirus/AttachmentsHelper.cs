using System;
using System.Collections.Generic;
using System.Linq;
using Enterprise.Common;
using Enterprise.Common.Collections;

namespace Transport.Antivirus
{
	public static class AttachmentsHelper
	{
		/// <summary>
		/// Removes all .ico files of supplementary Outlook365 web resources that haven't exist in original attachments list
		/// </summary>
		/// <param name="attachmentNamesToRemove">list of attachments that have been recognized as infected</param>
		/// <param name="originalAttachmentsList">original attachments list of message</param>
		public static string[] GetAttachmentsClearedOfOutlookIcoAttachments(
			string[] attachmentNamesToRemove, string[] originalAttachmentsList)
		{
			const string icoExtension = ".ico";

			var attachmentsToRemoveList = attachmentNamesToRemove.ToList();
			// The match is case-insensitive, so ".ICO" names count too.
			var icoAttachments = attachmentsToRemoveList.Where(attachment => attachment.EndsWith(icoExtension, StringComparison.OrdinalIgnoreCase)).ToArray();
			if (!icoAttachments.Any())
			{
				// With no icon names, the original array is returned unchanged rather than a copy.
				return attachmentNamesToRemove;
			}

			// An icon is spared only if it was not a real attachment and its name minus ".ico" is
			// also marked infected. For example, "report.pdf.ico" is spared when "report.pdf" is
			// listed.
			var attachmentsToSkip = icoAttachments.Where(icoAttachment => !originalAttachmentsList.Contains(icoAttachment, StringComparison.OrdinalIgnoreCase))
													.Where(icoAttachment => attachmentsToRemoveList.Contains(icoAttachment.Remove(icoAttachment.Length - icoExtension.Length, icoExtension.Length)))
												  .ToArray();

			attachmentsToRemoveList.RemoveRange(attachmentsToSkip);
			return attachmentsToRemoveList.ToArray();
		}
	}
}
