/*
 * Copies a remote resource to a local file one byte at a time and reports start, throttled
 * progress, completion and errors through events. Start opens the source through WebClient,
 * replaces any existing destination file and streams until the source ends. Failures go to
 * ErrorHandler when a handler is attached and are rethrown otherwise. When the parameterless
 * constructor is used, Source and Destination must be set before Start.
 */
using System;
using System.Net;
using System.IO;

namespace Torvonix.Setup
{
	internal class Downloader
	{
		string m_Source;
		string m_Destination;
		WebProxy m_ProxyServer;

		internal Downloader(String source, String destination)
		{
			m_Source = source;
			m_Destination = destination;
		}

		internal Downloader() :
			this(null, null)
		{
		}

		#region Events

		internal event System.EventHandler DownloadComplete;

		internal event DownloadProgressEventHandler DownloadStart;

		internal event DownloadProgressEventHandler DownloadProgress;

		internal event DownloadErrorEventHandler ErrorHandler;

		#endregion

		internal String Source
		{
			set { m_Source = value; }
		}

		internal String Destination
		{
			get { return m_Destination; }
			set { m_Destination = value; }
		}
		
		public void Start()
		{
			Int32 position = 0;
			Int64 length = -1;
			WebClient client = new WebClient();
			// The proxy is applied only when one is set, so the client otherwise keeps its default
			// proxy.
			if (m_ProxyServer != null)
			{
				client.Proxy = m_ProxyServer;
			}
			System.Uri sourceUri = new Uri(m_Source);
			Stream source = null;
			Stream destination = null;
			
			try
			{
				using (client)
				{
					source = client.OpenRead(sourceUri);
				}

				if(source == null || !source.CanRead)
				{
					throw new IOException(String.Format("Can not read source file '{0}'", m_Source));
				}

				// The old file is deleted first because FileMode.CreateNew fails when the file
				// already exists.
				if (File.Exists(m_Destination))
				{
					File.Delete(m_Destination);
				}

				destination = new FileStream(m_Destination, FileMode.CreateNew,
					FileAccess.Write, FileShare.Write);

				if (!destination.CanWrite)
				{
					throw new IOException(String.Format("Unable to write to destination file, '{0}'", m_Destination));
				}
			}
			catch (Exception methodError)
			{
				try
				{
					if (source != null)
					{
						source.Close();
					}
				}
				catch
				{ }

				if (ErrorHandler == null)
				{
					throw methodError;
				}
				else
				{
					ErrorHandler(this, new DownloadErrorEventArgs(methodError));
				}

				return;
			}
			
			// Length stays -1 when the stream cannot seek, so handlers get -1 as an unknown total.
			if (source.CanSeek)
			{
				length = source.Length;
			}
			
			try
			{
				// DownloadStart fires once, at the first byte. DownloadProgress fires only when
				// position exceeds eventPosition by more than 100, so it fires at byte 201, then
				// 302, 403 and so on.
				Int64 eventPosition = 100;
				for(Int32 current = 0; (current = source.ReadByte()) != -1; current++)
				{
					destination.WriteByte((Byte)current);
					position++;
					if (position == 1 && DownloadStart != null)
					{
						DownloadStart(this, new DownloadProgressEventArgs(1, length));
					}
					if (DownloadProgress != null)
					{
						if (position - eventPosition > 100)
						{
							eventPosition = position;
							DownloadProgress(this, new DownloadProgressEventArgs(position, length));
						}
					}
				}
			}
			catch (Exception e)
			{
				if (ErrorHandler == null)
				{
					throw;
				}
				ErrorHandler(this, new DownloadErrorEventArgs(e));
				return;
			}
			finally
			{
				// Both streams are closed even after an error has been reported. DownloadComplete
				// below is reached only when the copy loop ended without an exception.
				try 
				{
					destination.Flush();
					destination.Close();
				}
				catch
				{}
			
				try
				{
					source.Close();
				}
				catch
				{}
			}
			
			if(DownloadComplete != null)
			{
				DownloadComplete(this, EventArgs.Empty);
			}
		}
	}

	internal class DownloadProgressEventArgs : EventArgs
	{
		Int64 m_Position;

		internal DownloadProgressEventArgs(Int64 position, Int64 length) : base()
		{
			m_Position = position;
		}

		/// <summary>
		/// Number of bytes written when the event was raised.
		/// </summary>
		public Int64 BytesRead
		{
			get
			{
				return m_Position;
			}
		}
	}

	internal class DownloadErrorEventArgs : EventArgs
	{
		internal DownloadErrorEventArgs(Exception error)
		{
		}
	}
}
