/*
 * Reads the citizen data groups and the certificates stored on an identity card's tokens through a
 * PKCS#11 library. GetInstance loads the 32- or 64-bit library to match the process and
 * initializes it, and the finalizer unloads it. Each public read first calls getSession to find
 * the slot whose token label contains the keyword for the wanted type and open a session there. It
 * then finds objects by class, reads their attributes and closes that session on every path taken
 * after opening it. Outcomes are returned as the ERROR_* integer codes, and PKCS#11 failures are
 * written to the main form's log through LogPkcsError.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using PKCS11Wrapper;

namespace DesktopCardService
{
    class EdoImplementation
    {
      /// <summary>
      /// PKCS#11 wrapper used by every session this instance opens; assigned in GetInstance and
      /// unloaded in the finalizer.
      /// </summary>
      private Pkcs11Wrapper p;

      /// <summary>
      /// Install folders of the library. GetPkcsPath and GetInstance join folder, separator and
      /// file name, taking the 64-bit pair in a 64-bit process, since a process can only load a
      /// native DLL of its own bitness.
      /// </summary>
      private static string pkcsPath32 = @"C:\Program Files\PWPW\e-dowod\32";
      private static string pkcsPath64 = @"C:\Program Files\PWPW\e-dowod\64";

      private static string pkcsName32 = "e-dowod-pkcs11-32.dll";
      private static string pkcsName64 = "e-dowod-pkcs11-64.dll";

      /// <summary>
      /// Result codes returned by the public reads; EdoProtocol.PkcsError2Status turns them into
      /// status strings.
      /// </summary>
      public const int ERROR_OK = 0;
      public const int ERROR_PKCS = 1;
      public const int ERROR_EDO_NOT_FOUND = 2;
      public const int ERROR_PIN_LOCKED = 3;
      public const int ERROR_PIN_LEN = 4;
      public const int ERROR_PIN_INCORRECT = 5;
      public const int ERROR_PIN_INVALID = 6;
      public const int ERROR_INTERNAL = 7;
      public const int ERROR_CERTIFICATE_NOT_FOUND = 9;

      /// <summary>
      /// Certificate types accepted by getSession and GetCertificate; each one selects the token
      /// whose label contains the matching TOKEN_LABEL_* keyword below.
      /// </summary>
      public const int CERT_TYPE_AUTHENTICATION = 0;
      public const int CERT_TYPE_PRESENCE = 1;
      public const int CERT_TYPE_AUTHORIZATION = 2;
      public const int CERT_TYPE_QUALIFIED = 3;

      /// <summary>
      /// Keywords matched as substrings of the lowercased token label, so a label with PRESENCE in
      /// any case matches the presence keyword.
      /// </summary>
      private const string TOKEN_LABEL_AUTHENTICATION = "authentication";
      private const string TOKEN_LABEL_PRESENCE = "presence";
      private const string TOKEN_LABEL_AUTHORIZATION = "authorization";
      private const string TOKEN_LABEL_QUALIFIED = "qualified";

      /// <summary>
      /// Returns the same path that GetInstance loads, so the logged path matches the library
      /// actually in use.
      /// </summary>
      public static string GetPkcsPath()
      {
         if (Environment.Is64BitProcess)
            return pkcsPath64 + System.IO.Path.DirectorySeparatorChar + pkcsName64;
         else
            return pkcsPath32 + System.IO.Path.DirectorySeparatorChar + pkcsName32;
      }


      /// <summary>
      /// Returns a ready instance, or null when the library cannot be loaded or initialization
      /// fails. On an initialization failure the library is unloaded before returning null. Callers
      /// must treat null as the library being unavailable.
      /// </summary>
      public static EdoImplementation GetInstance()
      {
        uint error;
        EdoImplementation e = new EdoImplementation();

        e.p = new Pkcs11Wrapper();

        //load pkcs lib
        if (Environment.Is64BitProcess)
           error = e.p.LoadPKCS11(pkcsPath64 + System.IO.Path.DirectorySeparatorChar + pkcsName64);
        else
           error = e.p.LoadPKCS11(pkcsPath32 + System.IO.Path.DirectorySeparatorChar + pkcsName32);

        if (error != Pkcs11Const.CKR_OK)
          return null;

        //initialize pkcs
        error = e.p.W_Initialize(0);
        if (error != Pkcs11Const.CKR_OK)
        {
          e.p.UnloadPKCS11();
          return null;
        }

        return e;
      }


      /// <summary>
      /// Unloads the library when the instance is collected, so the library stays loaded while the
      /// instance is reachable.
      /// </summary>
      ~EdoImplementation()
      {
        if (p != null)
         p.UnloadPKCS11();
      }


      /// <summary>
      /// Builds one log line of the form "prefix:CODEH devError=CODEH suffix". The error code is
      /// added in hex only when it is not CKR_OK. The device error is fetched only for
      /// CKR_FUNCTION_FAILED on a non-zero session, so pass ses = 0 to skip that lookup. A null
      /// prefix or suffix is left out. E.g. prefix "X", error 5 and no session give "X:5H ".
      /// </summary>
      private void LogPkcsError(string prefix, uint ses, uint error, string suffix)
      {
        string t = "";
        WK_SESSION_INFO si = new WK_SESSION_INFO();

        if (prefix != null)
          t += prefix + ":";

        if (error != Pkcs11Const.CKR_OK)
          t += error.ToString("X") + "H ";

        if (ses != 0 && error == Pkcs11Const.CKR_FUNCTION_FAILED && p.W_GetSessionInfo(ses, ref si) == Pkcs11Const.CKR_OK)
          t += "devError=" + si.ulDeviceError.ToString("X") + "H ";

        if (suffix != null)
          t += suffix;

        MainForm.mLog.Log(false, t);
      }


      /// <summary>
      /// One data object read from the presence token: its label as name and its raw value bytes.
      /// </summary>
      public class IcaoDataGroup
      {
         public string name; //data group name (e.g. "DG12")
         public byte[] data; //data group raw data
      }


      /// <summary>
      /// Certificate fields plus the PIN facts of the token that holds it. The PIN fields are
      /// filled whatever pinRequired is, but EdoProtocol sends them only when pinRequired is true.
      /// </summary>
      public class CertInfo
      {
         public string sn; //cert serial number (e.g. "04ab45cbd")
         public string subject; //cert owner (e.g. "Obywatel CA 45-ab-23-67-00-59")
         public string issuer; //cert issuer (e.g. "Obywatel CA 45-ab-23-67-00-58")
         public string nbefore; //cert valid from ISO-TIME in UTC
         public string nafter; //cert valid to ISO-TIME in UTC
         public string value; //cert raw data encoded in Base64
         public bool pinRequired;
         public bool pinLocked;
         public uint minPinLen;
         public uint maxPinLen;
      }


      /// <summary>
      /// Finds the first present-token slot whose lowercased label contains the keyword for
      /// tokenType. It opens a serial, read-only session there and writes the handle to ses; the
      /// caller owns that session and must close it. Slots whose token info cannot be read are
      /// logged and skipped, and an unknown tokenType matches nothing.
      /// </summary>
      private int getSession(int tokenType, ref uint ses)
      {
        uint error;
        // uint.MaxValue marks that no slot has been chosen yet.
        uint tokenSlot = uint.MaxValue;
        uint[] slots;
        WK_TOKEN_INFO ti = new WK_TOKEN_INFO();
        // Set when a scanned label contains the presence keyword. This tells a card that lacks the
        // wanted token apart from no card at all.
        bool pres_label=false;

        error = p.W_GetSlotList(true, out slots);
        if (error != Pkcs11Const.CKR_OK)
        {
          LogPkcsError("getSession.GetSlotList", 0, error, null);
          return ERROR_PKCS;
        }

        for (int i = 0; i < slots.Length; i++)
        {
          error = p.W_GetTokenInfo(slots[i], ref ti);
          if (error != Pkcs11Const.CKR_OK)
          {
            LogPkcsError("getSession.GetTokenInfo(" + (i+1).ToString() + ")", 0, error, null);
            continue;
          }

          // Tested before the type match, so a presence token is recorded even when another type
          // is requested.
          if (ti.label.ToLower().Contains(TOKEN_LABEL_PRESENCE))
             pres_label = true;
         
          switch (tokenType)
          {
            case CERT_TYPE_AUTHENTICATION:
              if (ti.label.ToLower().Contains(TOKEN_LABEL_AUTHENTICATION))
                 tokenSlot = slots[i];
              break;
            case CERT_TYPE_PRESENCE:
              if (ti.label.ToLower().Contains(TOKEN_LABEL_PRESENCE))
                tokenSlot = slots[i];
              break;
            case CERT_TYPE_AUTHORIZATION:
              if (ti.label.ToLower().Contains(TOKEN_LABEL_AUTHORIZATION))
                tokenSlot = slots[i];
              break;
            case CERT_TYPE_QUALIFIED:
              if (ti.label.ToLower().Contains(TOKEN_LABEL_QUALIFIED))
                tokenSlot = slots[i];
              break;
          }

          // Stops at the first match, so later slots are not examined and pres_label reflects only
          // the slots up to here.
          if (tokenSlot != uint.MaxValue) break;
        }//slots

        // Example: asking for the qualified type when the labels seen contain "presence" and
        // "authentication" gives ERROR_CERTIFICATE_NOT_FOUND; with no presence label seen,
        // ERROR_EDO_NOT_FOUND.
        if (tokenSlot == uint.MaxValue)
        {
            if (pres_label) return ERROR_CERTIFICATE_NOT_FOUND;
            else return ERROR_EDO_NOT_FOUND;
        }
          
         
        error = p.W_OpenSession(tokenSlot, Pkcs11Const.CKF_SERIAL_SESSION, ref ses);
        if (error != Pkcs11Const.CKR_OK)
        {
          LogPkcsError("getSession.OpenSession", 0, error, null);
          return ERROR_PKCS;
        }

        return ERROR_OK;
      }



      /// <summary>
      /// Reads every data object on the presence token as a name/value pair. An error from
      /// getSession is returned unchanged. On success data holds one entry per object, and is empty
      /// if there are none. Any failure after the session opens returns ERROR_PKCS and leaves data
      /// null.
      /// </summary>
      public int GetCitizenData(out IcaoDataGroup[] data)
      {
        uint error;
        uint ses = 0;
        uint[] objList;

        data = null;
      
        int i = getSession(CERT_TYPE_PRESENCE, ref ses);
        if (i != ERROR_OK)
          return i;
      
        // Preset failure code, so every goto ret below returns ERROR_PKCS; it becomes ERROR_OK
        // only after all objects have been read.
        i = ERROR_PKCS;

        error = p.W_FindObjects(ses, new WK_ATTRIBUTE[] { new WK_ATTRIBUTE(Pkcs11Const.CKA_CLASS, Pkcs11Const.CKO_DATA) }, out objList);
        if (error != Pkcs11Const.CKR_OK)
        {
          LogPkcsError("GetCitizenData.FindObjects", 0, error, null);
        }
        else
        {
          List<IcaoDataGroup> dgList = new List<IcaoDataGroup>();
          
          foreach (uint objId in objList)
          {
            WK_ATTRIBUTE[] objAttr;

            // Label and value are requested in that order, so objAttr[0] must be a string and
            // objAttr[1] a byte array. The checks below enforce that shape and abandon the whole
            // read at the first object that fails them.
            error = p.W_GetAttributeValue(ses, objId, new uint[] { Pkcs11Const.CKA_LABEL, Pkcs11Const.CKA_VALUE }, out objAttr);
            if (error != Pkcs11Const.CKR_OK)
            {
              LogPkcsError("GetCitizenData.GetAttributeValue", 0, error, null);
              goto ret;
            }
           
            if (objAttr == null)
            {
              LogPkcsError("GetCitizenData.GetAttributeValue return null", 0, error, null);
              goto ret;
            }

            if (objAttr.Length != 2)
            {
              LogPkcsError("GetCitizenData.GetAttributeValue return !=2", 0, error, null);
              goto ret;
            }

            if ((objAttr[0].value.GetType() != typeof(string)) || (objAttr[1].value.GetType() != typeof(byte[])))
            {
              LogPkcsError("GetCitizenData.GetAttributeValue return invalid data type", 0, error, null);
              goto ret;
            }

            IcaoDataGroup dg = new IcaoDataGroup();

            dg.name = (string)objAttr[0].value;
            dg.data = (byte[])objAttr[1].value;

            dgList.Add(dg);
          }//foreach

          data = dgList.ToArray();
          i = ERROR_OK;//success
        }//else

        // Common exit that closes the session opened by getSession on success and on failure
        // alike.
        ret: 
        if (ses != 0)
          p.W_CloseSession(ses);

        return i;
      }



      /// <summary>
      /// Fills cert from the DER value of a certificate object on the certType token and from that
      /// token's PIN flags and length limits. Returns ERROR_CERTIFICATE_NOT_FOUND when the token
      /// has no certificate objects. Any PKCS#11, shape or parsing failure returns ERROR_PKCS, so
      /// callers should go by the return code.
      /// </summary>
      public int GetCertificate(int certType, out CertInfo cert)
      {
        uint error;
        uint ses = 0;
        uint[] objList;

        cert = null;

        int i = getSession(certType, ref ses);
        if (i != ERROR_OK)
          return i;

        i = ERROR_PKCS;

        error = p.W_FindObjects(ses, new WK_ATTRIBUTE[] { new WK_ATTRIBUTE(Pkcs11Const.CKA_CLASS, Pkcs11Const.CKO_CERTIFICATE) }, out objList);
        if (error != Pkcs11Const.CKR_OK)
        {
          LogPkcsError("GetCertificate.FindObjects", ses, error, null);
        }
        else if (objList.Length == 0)
        {
          i = ERROR_CERTIFICATE_NOT_FOUND;
        }
        else
        {
          WK_ATTRIBUTE[] objAttr;

          // Only objList[0] is read; any further certificate objects on the same token are
          // ignored.
          error = p.W_GetAttributeValue(ses, objList[0], new uint[] { Pkcs11Const.CKA_VALUE }, out objAttr);
          if (error != Pkcs11Const.CKR_OK)
          {
            LogPkcsError("GetCertificate.GetAttributeValue(value)", ses, error, null);
          }
          else
          {
            if (objAttr == null)
            {
              LogPkcsError("GetCertificate.GetAttributeValue return null", 0, error, null);
            }
            else
            {
              if (objAttr.Length != 1)
              {
                LogPkcsError("GetCertificate.GetAttributeValue return !=1", 0, error, null);
              }
              else
              {
                if (objAttr[0].value.GetType() != typeof(byte[]))
                {
                  LogPkcsError("GetCertificate.GetAttributeValue return invalid data type", 0, error, null);
                }
                else
                {
                  // The session's slot is looked up again to get the token info holding the PIN
                  // flags and limits.
                  WK_SESSION_INFO si = new WK_SESSION_INFO();
                  error = p.W_GetSessionInfo(ses, ref si);
                  if (error != Pkcs11Const.CKR_OK)
                  {
                    LogPkcsError("GetCertificate.GetSessionInfo", ses, error, null);
                  }
                  else
                  {
                    WK_TOKEN_INFO ti = new WK_TOKEN_INFO();
                    error = p.W_GetTokenInfo(si.slotID, ref ti);
                    if (error != Pkcs11Const.CKR_OK)
                    {
                      LogPkcsError("GetCertificate.GetTokenInfo", ses, error, null);
                    }
                    else
                    {
                      try
                      {
                        // Parsing throws on malformed bytes; the catch logs the message and leaves
                        // through ret with ERROR_PKCS.
                        X509Certificate2 x509 = new X509Certificate2((byte[])objAttr[0].value);

                        cert = new CertInfo();

                        cert.sn = x509.SerialNumber;
                        cert.issuer = x509.GetNameInfo(X509NameType.SimpleName, true);
                        cert.subject = x509.GetNameInfo(X509NameType.SimpleName, false);
                        // Format "u" writes the universal sortable form, ending in Z.
                        cert.nbefore = x509.NotBefore.ToUniversalTime().ToString("u");
                        cert.nafter = x509.NotAfter.ToUniversalTime().ToString("u");
                        cert.value = Convert.ToBase64String((byte[])objAttr[0].value);

                        cert.maxPinLen = ti.ulMaxPinLen;
                        cert.minPinLen = ti.ulMinPinLen;
                        // Both booleans are bit tests on the token flags: the login-required bit
                        // and the user-PIN-locked bit.
                        if ((ti.flags & Pkcs11Const.CKF_LOGIN_REQUIRED) == Pkcs11Const.CKF_LOGIN_REQUIRED)
                          cert.pinRequired = true;
                        else
                          cert.pinRequired = false;
                        if ((ti.flags & Pkcs11Const.CKF_USER_PIN_LOCKED) == Pkcs11Const.CKF_USER_PIN_LOCKED)
                          cert.pinLocked = true;
                        else
                          cert.pinLocked = false;
                      }
                      catch (Exception e)
                      {
                        LogPkcsError("GetCertificate.X509Certificate2", 0, Pkcs11Const.CKR_OK, e.Message);
                        goto ret;
                      }//catch

                      i = ERROR_OK;//success
                    }
                  }
                }
              }
            }
          }
        }

        ret:
        if (ses != 0)
          p.W_CloseSession(ses);

        return i;
      }

     



    }//class EdoImplementation
}//namespace DesktopCardService
