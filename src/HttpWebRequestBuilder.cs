/*
 * Builds an HttpWebRequest step by step: the constructor creates the request, each With method
 * sets one property and returns the same builder for chaining, and GetRequest hands out that one
 * request.
 */
using System;
using System.Net;

namespace BraroNia.Network
{
	class HttpWebRequestBuilder
	{
		HttpWebRequest request;

		public HttpWebRequestBuilder(string uri)
		{
			request = WebRequest.CreateDefault(new Uri(uri)) as HttpWebRequest;
			request.ServicePoint.Expect100Continue = false;
		}

		public HttpWebRequestBuilder WithCredentials(ICredentials credentials)
		{
			request.Credentials = credentials;
			return this;
		}

		public HttpWebRequestBuilder WithMethod(string method)
		{
			request.Method = method;
			return this;
		}
			
		public HttpWebRequestBuilder WithContentType(string contentType)
		{
			request.ContentType = contentType;
			return this;
		}

		public HttpWebRequest GetRequest()
		{
			return request;
		}
	}
}
