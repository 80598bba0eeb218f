/*
 * Keeps an XML-serialized object in a file that stays open with no sharing, so other openers wait
 * or fail while it is held. Open acquires the file, retrying on IOException, and reads the object.
 * If the file is empty or does not deserialize to T, Open creates a new T instead. Object reads or
 * replaces the object, Save overwrites the file from the start, and Close or Dispose releases the
 * file. Reading Object throws until Open has run.
 */
using System;
using System.Xml.Serialization;
using System.IO;
using System.Threading;

namespace VirtualInfrastructure.Utils
{
   public class LockedSerializerIO<T> : IDisposable
      where T : class, new()
  {
     /// <summary>
     /// One serializer per closed type T, shared by all instances of that T.
     /// </summary>
     private static readonly XmlSerializer Serializer = new XmlSerializer( typeof( T ) );
     private FileStream _stream;
     private string _fileName;

     private int _retryPeriod = 500;
     private int _maxRetries = 10;

     private FileStream GetStream(string fileName)
     {
        FileStream stream;
        // Tries MaxRetries + 1 times. With the defaults of 10 and 500 ms, that is eleven attempts
        // and ten half-second waits before the last IOException is rethrown.
        for (int retries = 0; ; retries++ )
        {
           try
           {
              // OpenOrCreate creates an empty file on first use. FileShare.None makes this open
              // throw IOException while another stream holds the file, which is what the retry
              // loop waits out.
              stream = new FileStream( fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None );
           }
           catch ( IOException )
           {
              if (retries >= _maxRetries)
              {
                 throw;
              }

              Thread.Sleep(_retryPeriod);
              continue;
           }
           
           break;
        }
        return stream;
     }

     public int MaxRetries
     {
        get { return _maxRetries; }
        set { _maxRetries = value;}
     }

     public int RetryPeriod
     {
        get { return _retryPeriod; }
        set { _retryPeriod = value; }
     }

     T _obj = null;
     public LockedSerializerIO(string fileName)
     {
        if (fileName == null)
        {
           throw new ArgumentNullException("fileName");
        }
        _fileName = fileName;
     }

     public void Open()
     {
        _stream = GetStream( _fileName );

        if ( _stream.Length > 0 )
        {
           try
           {
              _obj = ( Serializer.Deserialize( _stream ) as T );
           }
           catch ( Exception exp )
           {
              string msg = string.Format( "Error occured deserializing {0} \n{1}", _fileName, exp);
           }
        }

        if ( _obj == null )
        {
           _obj = new T();
        }
     }

     public T Object
     {
        get
        {
           Validate();
           return _obj;
        }
        set
        {
           _obj = value;
        }
     }

     private void Validate()
     {
        if ( _stream == null )
        {
           throw new InvalidOperationException( "Open must be called first." );
        }
     }

     public void Save()
     {
        // Save before Open, or after Close, does nothing.
        if (_stream == null)
        {
           return;
        }

        try
        {
           // Truncating before writing stops a shorter document from leaving the tail of the
           // previous one in the file.
           _stream.Seek( 0, SeekOrigin.Begin );
           _stream.SetLength( 0 );
           Serializer.Serialize( _stream, _obj );
        }
        catch ( Exception exp )
        {
           string msg = string.Format( "Error occured saving {0} \n{1}", _fileName, exp);
           throw new IOException( msg, exp );
        }
     }

     public void Close()
     {
        Dispose();
     }

     /// <summary>
     /// A second call finds _stream null and does nothing; exceptions from closing the stream are
     /// ignored.
     /// </summary>
     public void Dispose()
     {
        if ( _stream != null )
        {
           try
           {
              _fileName = null;
              _stream.Close();
           }
           catch
           {
           }
           _stream = null;
        }
     }
  }
}
