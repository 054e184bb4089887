/*
 * Uploads one file to the server in fixed-size chunks, each sent as a separate HTTP POST whose
 * headers describe the file, the chunk's offset and whether it is the last. The chunk body is
 * streamed in smaller slices, with progress reports, a throttle hook and checks of the static
 * _abortSignal and _bPause flags between writes. After each chunk the errorCode header of the
 * reply decides whether to go on, stop with an error event or retry. Retries are nested calls of
 * the same method that restart at the failing chunk with tries + 1, after a 5-second wait, until
 * _maxNumberToTry is passed. Two memory stream helpers copy a stream and split buffered data at a
 * chunk boundary.
 */
using System;
using System.Text;
using System.IO;
using System.Net;
using System.Web.Services;
using Dalvonia;
using System.Threading;
using LanreNor;
using GenieLog;

namespace Timeline.Online
{
	public partial class XSPManager : XspHandler
	{
		/// <summary>
		/// Starts with the chunk that holds gsFile.offset and reports the outcome only through
		/// UploadCompleteInner or ErrorOccurredInner, never through a return value. When a nested
		/// retry call finishes, the calling level returns at once, so only one level ever goes on
		/// with the loop.
		/// </summary>
		private void SendChunkes(string serverName, string userName, string password, string machineName, string GUID, int chunkSize, int bufferSize, OnlineHandlerBase.GSFile gsFile, int tries, string sMachineID, string sUserID)
		{
			// Each flag is one bit of gsFile.nFileFlags; any nonzero AND result converts to true.
			bool bClientCompression = Convert.ToBoolean(gsFile.nFileFlags & (uint)Dalvonia.BackupManager.FileFlags.FlagsNumbers.Compressed);//Client compression
			bool bEncrypted = Convert.ToBoolean(gsFile.nFileFlags & (uint)Dalvonia.BackupManager.FileFlags.FlagsNumbers.Encrypted);//Encrypted
			if(!gsFile.isDalvoniaDataArchive)
			{
				// Files to be compressed that are not encrypted take the on-the-fly
				// compression path. Data archives never take it.
				if (bClientCompression && !bEncrypted)
				{
					// The method returns right after this call, so none of the chunk loop below
					// runs for these files.
					UploadCompressdOntheFlyChunkes(serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries, sMachineID, sUserID);
					return;
				}
			}
			// For a thumbnail, sBackupFileSource is overwritten with fileSource, so the stream
			// opened below reads the thumbnail file itself.
			gsFile.sBackupFileSource = gsFile.IsThumbnail ? gsFile.fileSource : gsFile.sBackupFileSource;
			this._logger.LogToFile("     XspManager UploadChunks ", LogActionStatus.None, LogActionType.Information);
			this._logger.LogToFile("     XspManager UploadChunks URI: " + serverName, LogActionStatus.Start, LogActionType.Information);
			this._logger.LogToFile("     XspManager UploadChunks fileName : " + gsFile.sBackupFileSource, LogActionStatus.Start, LogActionType.Information);
			try
			{
				ComStreamWrapper comStreamWrapper;
				System.Runtime.InteropServices.ComTypes.IStream streamPtr = null;
				// The wrapper gives the COM stream the Length, Seek and Read used to cut chunks.
				// The finally at the end of the inner try disposes it on every exit, including the
				// returns that skip Close.
				SharedWin32.SHCreateStreamOnFile(gsFile.sBackupFileSource, 32u, ref streamPtr);
				comStreamWrapper = new ComStreamWrapper(streamPtr);
				try
				{
					bool bAllBytesSent = false;
					// For example, 10,000,000 bytes with 4,194,304-byte chunks gives ceil(2.38) =
					// 3 chunks, numbered 0 to 2. An empty file gives 0.
					long lChunksCount = (long)Math.Ceiling(comStreamWrapper.Length / (double)chunkSize);
					long lChunkOffset = gsFile.offset;
					// A resume starts at the chunk that contains gsFile.offset. For example,
					// offset 5,000,000 gives chunk 1 and lChunkStart = 4,194,304. lChunkStart is the
					// start of the current chunk and the base for progress.
					long lFirstChunk = gsFile.offset / chunkSize;
					long lRemainingBytes = 0L;
					bool bLastChunk = false;
					int nChunkLength = chunkSize;
					// length is read once and is the total used for progress reports and for
					// bAllBytesSent.
					long length = comStreamWrapper.Length;
					long lChunkStart = gsFile.offset / chunkSize * chunkSize;
					long lFilePosition = 0L;
					// One Uri serves every chunk; a new HttpWebRequest is built for each chunk
					// because a request object can be sent only once.
					Uri requestUri = new Uri(serverName);
					this._logger.LogToFile("     XspManager UploadChunks Number of Chunks: " + lChunksCount, LogActionStatus.Start, LogActionType.Information);
					this._logger.LogToFile("Chunk Size: " + chunkSize);
					string fileName = Path.GetFileName(gsFile.fileSource);
					// The second condition lets an empty file still send exactly one request: with
					// Length 0 the first pass sets nChunkLength to 0 and bLastChunk to true, and
					// the loop stops after that empty chunk.
					for (int nChunk = (int)lFirstChunk; nChunk < (int)lChunksCount || (comStreamWrapper.Length == 0L && !bLastChunk); nChunk++)
					{
						this._logger.LogToFile("     XspManager UploadChunks First line in the loop ----------------------------------------------------------------------", LogActionStatus.None, LogActionType.Information);
						this._logger.LogToFile("     XspManager UploadChunks Chunk Number (0,1,2...): " + nChunk.ToString(), LogActionStatus.Start, LogActionType.Information);
						string timeStamp = GetTimeStamp();
						HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(requestUri);
						httpWebRequest.Method = "POST";
						httpWebRequest.ContentType = "text/xml; charset=utf-8";
						httpWebRequest.KeepAlive = true;
						httpWebRequest.Accept = "*/*";
						httpWebRequest.UserAgent = "User-Agent: Mozilla/4.0 (compatible; MSIE 8.0; Windows NT 6.1; Trident/4.0; SLCC2; .NET CLR 2.0.50727; .NET CLR 3.5.30729; .NET CLR 3.0.30729; Media Center PC 6.0; InfoPath.2; Alexa Toolbar)";
						byte[] arrChunk;
						// A file smaller than one chunk is sent whole as its only chunk, e.g.
						// 1,000,000 bytes with 4,194,304-byte chunks gives one 1,000,000-byte
						// chunk marked last.
						if (nChunkLength > length)
						{
							nChunkLength = (int)length;
							bLastChunk = true;
						}
						else if ((long)nChunk * (long)chunkSize + nChunkLength >= comStreamWrapper.Length)
						{
							// Reached when this chunk reaches or passes the end of the file; it is
							// trimmed to what is left, e.g. chunk 2 of a 10,000,000-byte file gets
							// 10,000,000 − 8,388,608 = 1,611,392 bytes.
							bLastChunk = true;
							nChunkLength = (int)(comStreamWrapper.Length - (long)nChunk * (long)chunkSize);
							this._logger.LogToFile("     XspManager UploadChunks / Sending LAST chunk", LogActionStatus.Start, LogActionType.Information);
						}
						// The buffer is always sized to nChunkLength, whichever branch above set it.
						arrChunk = new byte[nChunkLength];
						// Each chunk is read from its own start, nChunk × chunkSize, so a resume
						// from a mid-chunk offset resends the whole chunk; the chunkOffset header
						// carries this value.
						lChunkOffset = (long)nChunk * (long)chunkSize;
						comStreamWrapper.Seek(lChunkOffset, SeekOrigin.Begin);
						comStreamWrapper.Read(arrChunk, 0, nChunkLength);
						// The destination path is encoded as UTF-8 and then Base64, so any of its
						// characters travel as ASCII in the fileName header.
						byte[] bytes = Encoding.UTF8.GetBytes(gsFile.fileDestination);
						string sFileNameBase64 = Convert.ToBase64String(bytes);
						this._logger.LogToFile("     XspManager UploadChunks fileCompressedSize: " + gsFile.fileCompressedSize.ToString(), LogActionStatus.Start, LogActionType.Information);
						this._logger.LogToFile("     XspManager UploadChunks fileUnCompressedSize: " + gsFile.fileUnCompressedSize.ToString(), LogActionStatus.Start, LogActionType.Information);
						try
						{
							// One hour, in milliseconds. With write buffering off the body goes
							// straight to the connection, which is why ContentLength is set below
							// before GetRequestStream is called.
							httpWebRequest.Timeout = 3600000;
							httpWebRequest.KeepAlive = true;
							httpWebRequest.AllowWriteStreamBuffering = false;
							httpWebRequest.Headers.Add("Email", userName);
							// Derived from the user name, password and this request's timeStamp,
							// so every chunk carries a fresh value; a server that finds the clock
							// off answers InvalidTimeStamp, handled in the switch further down.
							httpWebRequest.Headers.Add("passWord", base.SH1(userName, password, timeStamp));
							httpWebRequest.Headers.Add("machineName", machineName);
							httpWebRequest.Headers.Add("MachineGUID", GUID);
							httpWebRequest.Headers.Add("SmallThumbHash", gsFile.smallThumbHash.ToString());
							httpWebRequest.Headers.Add("LargeThumbHash", gsFile.largeThumbHash.ToString());
							httpWebRequest.Headers.Add("Exif64", sEncodeBase64(gsFile.exifDataAsXML));
							httpWebRequest.Headers.Add("fileCost", gsFile.fileCost.ToString());
							httpWebRequest.Headers.Add("fileGUID", sEncodeBase64(fileName));
							bool CESEnabled = Settings.GetInstance()._DalvoniaCESConfig.CESEnabled;
							// Action picks the server operation: data archives use PutData and add
							// MachineKey only when it is non-empty and not "0"; other files use
							// PutCSEFile with the CSE GUID and password when CES is enabled in
							// settings, and PutChunkedFile otherwise.
							if (gsFile.isDalvoniaDataArchive)
							{
								httpWebRequest.Headers.Add("Action", "PutData");
								if (!string.IsNullOrEmpty(gsFile.machineKey) && gsFile.machineKey != "0")
								{
									httpWebRequest.Headers.Add("MachineKey", gsFile.machineKey);
								}
							}
							else if (CESEnabled)
							{
								httpWebRequest.Headers.Add("Action", "PutCSEFile");
								httpWebRequest.Headers.Add("CSEGUID", gsFile.sCSEGGUID);
								httpWebRequest.Headers.Add("CSEEncPWD", gsFile.sCSEEncPWD);
							}
							else
							{
								httpWebRequest.Headers.Add("Action", "PutChunkedFile");
							}
							httpWebRequest.Headers.Add("TimeStamp", timeStamp);
							// fileSize is the on-disk stream length and is the same for every
							// chunk, while chunkOffset and isLast change per chunk.
							httpWebRequest.Headers.Add("fileSize", comStreamWrapper.Length.ToString());
							httpWebRequest.Headers.Add("fileName", sFileNameBase64);
							httpWebRequest.Headers.Add("fileCompressedSize", gsFile.fileCompressedSize.ToString());
							httpWebRequest.Headers.Add("fileUnCompressedSize", gsFile.fileUnCompressedSize.ToString());
							httpWebRequest.Headers.Add("isSystemFile", gsFile.isSystemFile.ToString());
							httpWebRequest.Headers.Add("chunkOffset", lChunkOffset.ToString());
							httpWebRequest.Headers.Add("isLast", bLastChunk.ToString());
							httpWebRequest.Headers.Add("FileFlags", gsFile.nFileFlags.ToString());
							httpWebRequest.Headers.Add("FileHash", gsFile.fileHash.ToString());
							httpWebRequest.Headers.Add("IsThumbnail", gsFile.IsThumbnail.ToString());
							httpWebRequest.Headers.Add("isAbort", "False");
							httpWebRequest.Headers.Add("SOAPAction", "DorteDor/PutChunkedFile");
							httpWebRequest.Headers.Add("ChunkSize", chunkSize.ToString());
							httpWebRequest.Headers.Add("FileAttributes", gsFile.nFilesAttributes.ToString());
							httpWebRequest.Headers.Add("UserID", sUserID);
							httpWebRequest.Headers.Add("MachineID", sMachineID);
							this._logger.LogToFile("     XspManager UploadChunks   ------------ FileModificationDate " + gsFile.lModificationDate.ToString(), LogActionStatus.None, LogActionType.Information);
							httpWebRequest.Headers.Add("ModificationDate", gsFile.lModificationDate.ToString());
							// Equals the exact number of bytes the slice loop below writes to the
							// request.
							httpWebRequest.ContentLength = arrChunk.Length;
						}
						catch (Exception ex)
						{
							// Any failure while building the headers ends this file as IoError,
							// with no retry.
							if (comStreamWrapper != null)
							{
								comStreamWrapper.Close();
							}
							this._logger.LogToFile("     XspManager UploadChunks Filling headers Exception  " + ex.Message, LogActionStatus.Start, LogActionType.Error);
							this.UploadCompleteInner?.Invoke(gsFile.fileSource, false, DalvoniaErrorCodes.IoError);
							return;
						}
						this._logger.LogToFile("     XspManager UploadChunks DONE Filling Headers", LogActionStatus.Start, LogActionType.NONE);
						string sErrorCode = string.Empty;
						string sErrorMessage = string.Empty;
						string sCorrectOffset = string.Empty;
						string sTimeDifference = string.Empty;
						// The memory stream wraps arrChunk, the array it reads into, so each Read moves
						// the next slice of the chunk to the front of arrChunk, and every Write sends
						// from index 0. The bytes it overwrites have already been written to the
						// request by then.
						Stream stream = new MemoryStream(arrChunk);
						try
						{
							int nBytesRead = 0;
							int nChunkBytesSent = 0;
							// Slices are bufferSize bytes, capped at the chunk length; e.g.
							// bufferSize 65,536 and a 1,611,392-byte chunk give 24 full slices and
							// one of 38,528 bytes.
							int nSliceSize = bufferSize;
							if (nSliceSize < arrChunk.Length)
							{
								nBytesRead = stream.Read(arrChunk, 0, nSliceSize);
							}
							else
							{
								nBytesRead = stream.Read(arrChunk, 0, arrChunk.Length);
								nSliceSize = arrChunk.Length;
							}
							// Starts at the chunk length and drops by each slice written; a
							// zero-length chunk skips the loop and goes straight to the response.
							long lBytesLeft = stream.Length;
							DateTime dtLastReport = new DateTime(0L);
							this._logger.LogToFile("     XspManager UploadChunks request.GetRequestStream() START", LogActionStatus.Start, LogActionType.NONE);
							// A WebException raised while opening the request stream is handled by
							// the retry catch below, which restarts at this chunk.
							Stream requestStream = httpWebRequest.GetRequestStream();
							this._logger.LogToFile("     XspManager UploadChunks request.GetRequestStream() END", LogActionStatus.Start, LogActionType.NONE);
							int nBytesSinceReport = 0;
							while (lBytesLeft != 0L)
							{
								// The abort flag is checked before each write, after each slice
								// and once more before the response. When _bPause is also set, the
								// method returns without raising UploadCompleteInner.
								if (XSPManager._abortSignal)
								{
									this._logger.LogToFile("     XspManager UploadChunks ABORT = TRUE ", LogActionStatus.Start, LogActionType.NONE);
									comStreamWrapper.Close();
									stream.Close();
									if (httpWebRequest != null)
									{
										httpWebRequest.Abort();
									}
									if (!XSPManager._bPause)
									{
										this.UploadCompleteInner?.Invoke(gsFile.fileSource, false, DalvoniaErrorCodes.FileAborted);
									}
									this._logger.LogToFile("     XspManager UploadChunks ", LogActionStatus.Normal, LogActionType.Information);
									return;
								}
								try
								{
									// Writes the slice now at the front of arrChunk; nBytesRead is
									// the count produced by the previous Read.
									requestStream.Write(arrChunk, 0, nBytesRead);
								}
								catch (IOException ex)
								{
									// A write failure retries the same chunk: after 5 seconds the
									// method calls itself with gsFile.offset at this chunk's start
									// and tries + 1; once tries passes _maxNumberToTry it raises
									// ConnectionError instead.
									comStreamWrapper.Close();
									if (httpWebRequest != null)
									{
										httpWebRequest.Abort();
									}
									if (tries <= XSPManager._maxNumberToTry)
									{
										this._logger.LogToFile("     XspManager UploadChunks WebException Number of Tries: " + tries.ToString(), LogActionStatus.Start, LogActionType.Exception);
										Thread.Sleep(5000);
										if (comStreamWrapper != null)
										{
											comStreamWrapper.Close();
										}
										if (httpWebRequest != null)
										{
											httpWebRequest.Abort();
										}
										gsFile.offset = (long)nChunk * (long)chunkSize;
										this.SendChunkes(serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries + 1, sMachineID, sUserID);
									}
									else
									{
										this.ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.ConnectionError, ex.Message.ToString());
									}
									return;
								}
								// nChunkBytesSent counts the bytes of this chunk already written, and
								// lFilePosition adds the chunk start to give the position within the file.
								if (nChunkBytesSent < nChunkLength)
								{
									nChunkBytesSent += nBytesRead;
								}
								// nBytesRead is subtracted before the next Read, so lBytesLeft
								// reaches 0 exactly when the last slice has been written, which
								// ends the loop.
								lBytesLeft -= nBytesRead;
								try
								{
									// Reading past the end of the memory stream returns 0, so
									// after the final slice nBytesRead is 0 and adds nothing to
									// the progress counters.
									nBytesRead = stream.Read(arrChunk, 0, nSliceSize);
								}
								catch (Exception ex)
								{
									this._logger.LogToFile("     XspManager UploadChunks Exception while reading from memory stream ****** :" + ex.Message, LogActionStatus.Start, LogActionType.Exception);
								}
								// For example, chunk 1 starting at 4,194,304 with 131,072 bytes
								// sent gives position 4,325,376.
								lFilePosition = lChunkStart + nChunkBytesSent;
								nBytesSinceReport += nBytesRead;
								// Progress is reported at most every 250 ms, plus once when the
								// chunk is fully written. nBytesSinceReport holds the bytes sent since
								// the last report. dtLastReport starts at zero ticks, so the first write
								// always reports.
								if (DateTime.Now - dtLastReport > new TimeSpan(0, 0, 0, 0, 250) || lBytesLeft == 0L)
								{
									// BeginInvoke raises progress without waiting for the handler,
									// which gets the file position and the total length read at
									// the start.
									this.UploadProgressInner?.BeginInvoke(gsFile.fileSource, lFilePosition, length, 1, nBytesSinceReport, null, null);
									dtLastReport = DateTime.Now;
									nBytesSinceReport = 0;
								}
								// Invoked synchronously after every slice, so any time the handler
								// spends delays the next write.
								this.ThrottleInner?.Invoke();
								if (XSPManager._abortSignal)
								{
									this._logger.LogToFile("     XspManager UploadChunks ABORT = TRUE ", LogActionStatus.Start, LogActionType.NONE);
									comStreamWrapper.Close();
									stream.Close();
									if (httpWebRequest != null)
									{
										httpWebRequest.Abort();
									}
									if (!XSPManager._bPause)
									{
										this.UploadCompleteInner?.Invoke(gsFile.fileSource, false, DalvoniaErrorCodes.FileAborted);
									}
									this._logger.LogToFile("     XspManager UploadChunks ", LogActionStatus.Normal, LogActionType.Information);
									return;
								}
								// Marks that the final byte of the file has gone out; an abort
								// seen after the reply to that chunk still counts as success.
								if (lFilePosition == length)
								{
									bAllBytesSent = true;
								}
							}
							if (XSPManager._abortSignal)
							{
								this._logger.LogToFile("     XspManager UploadChunks ABORT = TRUE ", LogActionStatus.Start, LogActionType.NONE);
								comStreamWrapper.Close();
								stream.Close();
								if (httpWebRequest != null)
								{
									httpWebRequest.Abort();
								}
								if (!XSPManager._bPause)
								{
									this.UploadCompleteInner?.Invoke(gsFile.fileSource, false, DalvoniaErrorCodes.FileAborted);
								}
								this._logger.LogToFile("     XspManager UploadChunks ", LogActionStatus.Normal, LogActionType.Information);
								return;
							}
							else
							{
								// GetResponse waits for the server's reply to this chunk; an HTTP
								// error status comes back as a WebException and takes the retry
								// path below.
								stream.Close();
								this._logger.LogToFile("     XspManager UploadChunks GetResponse BEGIN " + nChunk, LogActionStatus.Start, LogActionType.NONE);
								HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
								try
								{
									this._logger.LogToFile("     XspManager UploadChunks GetResponse END " + nChunk, LogActionStatus.Start, LogActionType.NONE);
									WebHeaderCollection headers = httpWebResponse.Headers;
									Stream responseStream = httpWebResponse.GetResponseStream();
									try
									{
										StreamReader streamReader = new StreamReader(responseStream, Encoding.UTF8);
										try
										{
											string[] arrResponseParts = streamReader.ReadToEnd().Split(new string[]
											{
												"\r\n\r\n"
											}, StringSplitOptions.None);
											streamReader.Close();
											try
											{
												// UserFlags is optional; when present it is parsed
												// as an int and raised without waiting, and any
												// parse or invoke failure is swallowed by the empty
												// catch.
												if (headers["UserFlags"] != null)
												{
													this._logger.LogToFile("     XspManager UploadChunks ErrorCode Flags from server: " + headers["UserFlags"].ToString(), LogActionStatus.Start, LogActionType.Error);
													this.UserFlagsEventInner?.BeginInvoke(int.Parse(headers["UserFlags"].ToString()), null, null);
												}
												else
												{
													this._logger.LogToFile("     XspManager UploadChunks ErrorCode Flags is null from server", LogActionStatus.Start, LogActionType.Error);
												}
											}
											catch
											{
											}
											// Machine info is read from the headers only on the
											// reply to the last chunk, and a failure there is
											// logged without stopping the upload.
											if (bLastChunk)
											{
												try
												{
													this.ParseMachineInfo(headers);
												}
												catch (Exception ex)
												{
													this._logger.LogToFile("     XspManager UploadChunks failed to read used space from headers: " + ex.Message, LogActionStatus.Start, LogActionType.Error);
												}
											}
											// Every reply must carry errorCode, and "0" means the
											// chunk was accepted; without the header the upload
											// stops with InternalException. errorMessage,
											// correctOffset and TimeDifference are read only when
											// errorCode is present.
											if (headers["errorCode"] != null)
											{
												this._logger.LogToFile("     XspManager UploadChunks ErrorCode From Server: " + headers["errorCode"].ToString(), LogActionStatus.Start, LogActionType.Error);
												sErrorCode = headers["errorCode"];
												sErrorMessage = headers["errorMessage"];
												if (headers["correctOffset"] != null)
												{
													sCorrectOffset = headers["correctOffset"];
												}
												if (headers["TimeDifference"] != null)
												{
													sTimeDifference = headers["TimeDifference"];
												}
											}
											else
											{
												this._logger.LogToFile("     XspManager UploadChunks / Missing ErrorCode from Server", LogActionStatus.Start, LogActionType.Error);
												comStreamWrapper.Close();
												this.ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.InternalException, "Missing ErrorCode From XSP Server.");
												return;
											}
										}
										finally
										{
											if (streamReader != null)
											{
												streamReader.Dispose();
											}
										}
										responseStream.Close();
									}
									finally
									{
										if (responseStream != null)
										{
											responseStream.Dispose();
										}
									}
									httpWebResponse.Close();
								}
								finally
								{
									if (httpWebResponse != null)
									{
										((IDisposable)httpWebResponse).Dispose();
									}
								}
							}
						}
						catch (WebException ex)
						{
							// Covers failures while opening the request stream, while getting the
							// response and HTTP error statuses, with the same retry rule as a
							// write failure, restarting at this chunk.
							comStreamWrapper.Close();
							if (httpWebRequest != null)
							{
								httpWebRequest.Abort();
							}
							this._logger.LogToFile("     XspManager UploadChunks WebException: " + ex.Message, LogActionStatus.Start, LogActionType.Error);
							if (tries <= XSPManager._maxNumberToTry)
							{
								this._logger.LogToFile("     XspManager UploadChunks WebException Number of Tries: " + tries.ToString(), LogActionStatus.Start, LogActionType.Exception);
								Thread.Sleep(5000);
								if (comStreamWrapper != null)
								{
									comStreamWrapper.Close();
								}
								if (httpWebRequest != null)
								{
									httpWebRequest.Abort();
								}
								gsFile.offset = (long)nChunk * (long)chunkSize;
								this.SendChunkes(serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries + 1, sMachineID, sUserID);
							}
							else
							{
								this.ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.ConnectionError, ex.Message.ToString());
							}
							return;
						}
						catch (IOException ex)
						{
							// Any other I/O failure in this chunk ends the file as IoError, with
							// no retry.
							comStreamWrapper.Close();
							this._logger.LogToFile("     XspManager UploadChunks IOException " + ex.Message, LogActionStatus.Start, LogActionType.Error);
							this.UploadCompleteInner?.Invoke(gsFile.fileSource, false, DalvoniaErrorCodes.IoError);
							return;
						}
						catch (Exception ex)
						{
							this._logger.LogToFile("     XspManager UploadChunks :" + ex.Message, LogActionStatus.Start, LogActionType.Exception);
							comStreamWrapper.Close();
							// Only an exception whose message is exactly this text is reported as
							// ConnectionError; every other one becomes InternalException.
							if (ex.Message == "Unable to connect to the remote server")
							{
								this.ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.ConnectionError, ex.Message.ToString());
							}
							else
							{
								this.ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.InternalException, ex.Message.ToString());
							}
							return;
						}
						finally
						{
							// Runs on every exit from the chunk try, including the returns,
							// dropping the chunk buffer and forcing a collection before the next
							// chunk's buffer is allocated.
							if (stream != null)
							{
								stream.Close();
								stream = null;
							}
							if (arrChunk != null)
							{
								arrChunk = null;
							}
							GC.Collect();
						}
						// lRemainingBytes is what remains after this chunk. Both branches give length −
						// (nChunk + 1) × chunkSize, e.g. 10,000,000 − 2 × 4,194,304 = 1,611,392 after
						// chunk 1.
						if (nChunk == 0)
						{
							lRemainingBytes = comStreamWrapper.Length - chunkSize;
						}
						else
						{
							lRemainingBytes = comStreamWrapper.Length - (long)(nChunk + 1) * (long)chunkSize;
						}
						if (!(sErrorCode == "0"))
						{
							// A non-numeric errorCode makes Convert.ToInt32 throw; the exception
							// leaves the inner try through its finally and reaches the last outer
							// catch, which reports InternalException.
							DalvoniaErrorCodes enumErrorCode = (DalvoniaErrorCodes)Convert.ToInt32(sErrorCode);
							switch (enumErrorCode)
							{
							case DalvoniaErrorCodes.AuthenticationError://server 2001
								comStreamWrapper.Close();
								this._logger.LogToFile("     XspManager UploadChunks AuthenticationError (Server Side)", LogActionStatus.Start, LogActionType.Error);
								this.ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.AuthenticationError, sErrorMessage);
								return;
							// Applies the server's TimeDifference, then restarts from the current
							// chunk, counting the try like a network retry.
							case DalvoniaErrorCodes.InvalidTimeStamp://server 4027
								this._logger.LogToFile("     XspManager UploadChunks InvalidTimeStamp (Server Side): " + sTimeDifference, LogActionStatus.Start, LogActionType.Error);
								base.FixTimeStamp(sTimeDifference, this._TempFolder);
								comStreamWrapper.Close();
								gsFile.offset = (long)nChunk * (long)chunkSize;
								if (tries <= XSPManager._maxNumberToTry) this.SendChunkes(serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries + 1, sMachineID, sUserID);
								else ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.InvalidTimeStamp, "The clock stays off from the server's");
								return;
							// Server-side IoError, AccessDenied and UploadIDNotExists end only
							// this file through UploadCompleteInner with false, while the account-
							// and machine-level codes go to ErrorOccurredInner.
							case DalvoniaErrorCodes.IoError: //server 4003
								comStreamWrapper.Close();
								this._logger.LogToFile("     XspManager UploadChunks IO Error (Server Side)", LogActionStatus.Start, LogActionType.Error);
								this.UploadCompleteInner?.Invoke(gsFile.fileSource, false, DalvoniaErrorCodes.IoError);
								return;
							case DalvoniaErrorCodes.AccessDenied: //server 4022
								comStreamWrapper.Close();
								this._logger.LogToFile("     XspManager UploadChunks Access Denied (Server Side)", LogActionStatus.Start, LogActionType.Error);
								this.UploadCompleteInner?.Invoke(gsFile.fileSource, false, DalvoniaErrorCodes.AccessDenied);
								return;
							case DalvoniaErrorCodes.InternalException://server 2017
								comStreamWrapper.Close();
								this._logger.LogToFile("     XspManager UploadChunks Internal Exception (Server Side)", LogActionStatus.Start, LogActionType.Error);
								this.ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.InternalException, sErrorMessage);
								return;
							// This case and the next three return without Close; the finally at
							// the end still disposes the stream wrapper.
							case DalvoniaErrorCodes.MachineSuspended://server 2012
								this._logger.LogToFile("     XspManager UploadChunks MachineSuspended (Server Side)", LogActionStatus.Start, LogActionType.Error);
								this.ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.MachineSuspended, sErrorMessage);
								return;
							case DalvoniaErrorCodes.AccountSuspended://server 2003
								this._logger.LogToFile("     XspManager UploadChunks AccountSuspended (Server Side)", LogActionStatus.Start, LogActionType.Error);
								this.ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.AccountSuspended, sErrorMessage);
								return;
							case DalvoniaErrorCodes.UserSuspended: //server 2005
								this._logger.LogToFile("     XspManager UploadChunks UserSuspended (Server Side)", LogActionStatus.Start, LogActionType.Error);
								this.ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.UserSuspended, sErrorMessage);
								return;
							case DalvoniaErrorCodes.AccountExpired://server 2002
								this._logger.LogToFile("     XspManager Download Full Files AccountExpired (Server Side)", LogActionStatus.Start, LogActionType.Error);
								this.ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.AccountExpired, sErrorMessage);
								return;
							case DalvoniaErrorCodes.MachineQuotaExceeded: //server 2011
								comStreamWrapper.Close();
								this._logger.LogToFile("     XspManager UploadChunks MachineQuotaExceeded (Server Side)", LogActionStatus.Start, LogActionType.Error);
								this.ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.MachineQuotaExceeded, sErrorMessage);
								return;
							case DalvoniaErrorCodes.DeletedMachine://server 2015
								comStreamWrapper.Close();
								this._logger.LogToFile("     XspManager UploadChunks DeletedMachine (Server Side)", LogActionStatus.Start, LogActionType.Error);
								this.ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.DeletedMachine, sErrorMessage);
								return;
							case DalvoniaErrorCodes.UserQuotaExceeded://server 2010
								comStreamWrapper.Close();
								this._logger.LogToFile("     XspManager UploadChunks UserQuotaExceeded (Server Side)", LogActionStatus.Start, LogActionType.Error);
								this.ErrorOccurredInner?.Invoke((DalvoniaErrorCodes)Convert.ToInt32(sErrorCode), sErrorMessage);
								return;
							case DalvoniaErrorCodes.AccountQuotaExceeded://server 2004
								comStreamWrapper.Close();
								this._logger.LogToFile("     XspManager UploadChunks AccountQuotaExceeded (Server Side)", LogActionStatus.Start, LogActionType.Error);
								this.ErrorOccurredInner?.Invoke((DalvoniaErrorCodes)Convert.ToInt32(sErrorCode), sErrorMessage);
								return;
							case DalvoniaErrorCodes.DedupExist://server 2020
								comStreamWrapper.Close();
								this._logger.LogToFile("     XspManager UploadChunks DedupExist (Server Side)", LogActionStatus.Start, LogActionType.Error);
								// The server already holds this content, so the file is reported
								// as uploaded successfully.
								this.UploadCompleteInner?.Invoke(gsFile.fileSource, true, DalvoniaErrorCodes.Success);
								return;
							case DalvoniaErrorCodes.UploadIDNotExists://server 2022
								comStreamWrapper.Close();
								this._logger.LogToFile("     XspManager UploadChunks UploadIDNotExists (Server Side)", LogActionStatus.Start, LogActionType.Error);
								this.UploadCompleteInner?.Invoke(gsFile.fileSource, false, DalvoniaErrorCodes.UploadIDNotExists);
								return;
							}
							// Any code not listed above, including values with no named member, is
							// passed to ErrorOccurredInner as its number cast to the enum.
							comStreamWrapper.Close();
							this._logger.LogToFile("     XspManager UploadChunks InternalException-Default case (Server Side)", LogActionStatus.Start, LogActionType.Error);
							this.ErrorOccurredInner?.Invoke((DalvoniaErrorCodes)Convert.ToInt32(sErrorCode), sErrorMessage);
							return;
						}
						else
						{
							// After an accepted chunk, the start and length of the next chunk are
							// prepared; e.g. after chunk 1 of 10,000,000 bytes, 1,611,392 remain,
							// which is at most chunkSize, so the next chunk is marked last with
							// that length.
							lChunkStart += nChunkLength;
							if (lRemainingBytes <= chunkSize)
							{
								nChunkLength = (int)lRemainingBytes;
								bLastChunk = true;
							}
							if (XSPManager._abortSignal)
							{
								comStreamWrapper.Close();
								// An abort seen between chunks still reports success when the
								// final byte was already sent.
								if (bAllBytesSent)
								{
									this.UploadCompleteInner?.Invoke(gsFile.fileSource, true, DalvoniaErrorCodes.Success);
								}
								else if (!XSPManager._bPause)
								{
									this.UploadCompleteInner?.Invoke(gsFile.fileSource, false, DalvoniaErrorCodes.FileAborted);
								}
								return;
							}
						}
					}
					// Reached when every chunk from lFirstChunk on was accepted with errorCode
					// "0", including the single empty chunk of an empty file.
					comStreamWrapper.Close();
					this._logger.LogToFile("     XspManager UploadChunks", LogActionStatus.Normal, LogActionType.Information);
					this.UploadCompleteInner?.Invoke(gsFile.fileSource, true, DalvoniaErrorCodes.Success);
				}
				finally
				{
					if (comStreamWrapper != null)
					{
						comStreamWrapper.Dispose();
					}
				}
			}
			catch (WebException ex)
			{
				// A WebException that reaches here retries the whole call after 5 seconds, with
				// gsFile.offset left as it is.
				this._logger.LogToFile("     XspManager UploadChunks WebException " + ex.Message, LogActionStatus.Start, LogActionType.Exception);
				if (tries <= XSPManager._maxNumberToTry)
				{
					this._logger.LogToFile("     XspManager UploadChunks WebException Number of Tries: " + tries.ToString(), LogActionStatus.Start, LogActionType.Exception);
					Thread.Sleep(5000);
					this.SendChunkes(serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries + 1, sMachineID, sUserID);
				}
				else
				{
					this.ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.ConnectionError, ex.Message);
				}
			}
			catch (IOException ex)
			{
				// Outside the chunk loop, I/O failures end the file as IoError without retry.
				this._logger.LogToFile("     XspManager UploadChunks IO Error " + ex.Message, LogActionStatus.Start, LogActionType.Exception);
				this.UploadCompleteInner?.Invoke(gsFile.fileSource, false, DalvoniaErrorCodes.IoError);
			}
			catch (Exception ex)
			{
				// Every other exception that reaches here, such as a non-numeric errorCode,
				// becomes InternalException.
				this._logger.LogToFile("     XspManager UploadChunks : " + ex.Message, LogActionStatus.Start, LogActionType.Exception);
				this.ErrorOccurredInner?.Invoke(DalvoniaErrorCodes.InternalException, ex.Message);
			}
		}

		/// <summary>
		/// Copies the rest of input into output in blocks of at most 32,768 bytes, from the start
		/// unless bDeontSeek is true, in which case it continues from input's current position.
		/// output is written in place and not replaced.
		/// </summary>
		private void vCopyStream(System.IO.MemoryStream input, ref System.IO.MemoryStream output, bool bDeontSeek = false)
		{
			if (!bDeontSeek) input.Seek(0, System.IO.SeekOrigin.Begin);

			// The block shrinks to what remains when that is smaller, e.g. 1,000 bytes left gives
			// a 1,000-byte buffer; with nothing left the buffer is empty, Read returns 0 and
			// nothing is copied.
			byte[] bytes = new byte[(input.Length - input.Position) >= 32768 ? 32768 : (input.Length - input.Position)];
			int count;

			while ((count = input.Read(bytes, 0, bytes.Length)) > 0)
			{
				output.Write(bytes, 0, count);
			}
			output.Flush();
		}

		/// <summary>
		/// Splits the data written to oInputStream into a first part of about chunkSize bytes,
		/// which is returned, and the rest, handed back through oRemainingStream rewound to
		/// position 0. The caller must leave the input's position at the end of the data it wrote.
		/// </summary>
		private MemoryStream oSplitCompressedStream(MemoryStream oInputStream, out MemoryStream oRemainingStream, int chunkSize)
		{
			oRemainingStream = new MemoryStream();
			MemoryStream oOutputStream = new MemoryStream();
			
		    oInputStream.Flush();
            
            // The current position, not Length, marks the end of the data; any bytes past it are
            // ignored.
            long actualLength = oInputStream.Position;
        
            oInputStream.Seek(0, System.IO.SeekOrigin.Begin);

			byte[] bytes = new byte[32768];

			int count_in_bytes = 0;
			int local_src_offset = 0;
			int local_dst_offset = 0;

			// Reads whole 32,768-byte blocks until at least chunkSize bytes are taken, so the
			// first part ends at the first block boundary at or past chunkSize, or at actualLength
			// if that comes first. Example: chunkSize 65,536 and actualLength 100,000 give a
			// 65,536-byte first part.
			while (count_in_bytes < chunkSize)
			{
				// Once a full block would pass actualLength, the read size drops to actualLength −
				// count_in_bytes, exactly what is left.
				int nRead = oInputStream.Read(bytes, local_src_offset, bytes.Length + count_in_bytes > actualLength ? (int)(actualLength - count_in_bytes) : bytes.Length);
				count_in_bytes += nRead;
				// A read of 0 means the data ran out before chunkSize, so all of it is in the
				// first part and the remainder stays empty.
				if (nRead == 0)
				{
					oOutputStream.Flush();
					break;
				}
				oOutputStream.Write(bytes, local_dst_offset, nRead);
			}
			
			byte[] arrRestBuffer = new byte[32768];
			int nRestRead;
			// Everything from there to actualLength goes to oRemainingStream under the same cap;
			// in the example above it gets 34,464 bytes, the last read being 1,696, and a read
			// size of 0 then ends the loop.
			while ((nRestRead = oInputStream.Read(arrRestBuffer, 0, bytes.Length + count_in_bytes > actualLength ? (int)(actualLength - count_in_bytes) : bytes.Length)) > 0)
			{
				oRemainingStream.Write(arrRestBuffer, 0, nRestRead);
				count_in_bytes += nRestRead;				
			}
		    
            // Only the remainder is rewound; the returned first part is left with its position at
            // its end.
            oRemainingStream.Seek(0, System.IO.SeekOrigin.Begin);
		    oRemainingStream.Flush();
		    oOutputStream.Flush();
		    return oOutputStream;
		}
	}
}
