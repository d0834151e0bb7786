using System;
using System.Collections.Generic;
using System.Text;

namespace BraroNia.Network
{
	// http://stackoverflow.com/a/12319827
	//
	// Further information:
	// http://tools.ietf.org/html/rfc1867
	// http://tools.ietf.org/html/rfc2045
	// http://tools.ietf.org/html/rfc2046
	// http://www.w3.org/TR/html401/interact/forms.html#h-17.13.4.2
	//
	// Note: This code is not optimized for performance nor memory footprint.
	static class MultiPartFormDataCreator
	{
		static readonly Encoding encoding = Encoding.UTF8;

		public static string CreateFormDataBoundary()
		{
			// A fresh GUID in "N" format gives a boundary that is unlikely to occur inside any
			// value.
			return string.Format ("----------{0:N}", Guid.NewGuid());
		}

		public static byte[] CreateFormData(Dictionary<string, string> postParameters, string boundary)
		{
			System.IO.Stream formDataStream = new System.IO.MemoryStream ();
			bool needsCRLF = false;

			// Each part is "--boundary", one header line, a blank line, then the value. CRLF is
			// written before every part except the first, so the last value is followed directly
			// by the footer.
			foreach (var param in postParameters) {
				// Add CRLF here, indead of at the end of the loop
				if (needsCRLF)
					formDataStream.Write (encoding.GetBytes ("\r\n"), 0, encoding.GetByteCount ("\r\n"));

				needsCRLF = true;

				string postData = string.Format ("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}", boundary, param.Key, param.Value );
				formDataStream.Write (encoding.GetBytes (postData), 0, encoding.GetByteCount (postData));
			}
			// Add the end of the request
			string footer = "\r\n--" + boundary + "--\r\n";
			// The closing "--boundary--" is written even for an empty dictionary, which then
			// yields only the footer.
			formDataStream.Write (encoding.GetBytes (footer), 0, encoding.GetByteCount (footer));

			// Dump the Stream into a byte[]
			formDataStream.Position = 0;
			byte[] formData = new byte[formDataStream.Length];
			formDataStream.Read (formData, 0, formData.Length);
			formDataStream.Close();

			return formData;
		}
	}
}
