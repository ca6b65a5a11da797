/*
 * Part of a wrapper that forwards calls to a native PDF library, passing instanceID as the first
 * argument of every native call. Each method returns 0 without calling the library when dll is
 * null. StoreCustomDataFromString first copies a managed byte array into a buffer created on the
 * native side, then calls the library and releases that buffer.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
namespace DebenuPDFLibraryDLL1212
{
	public partial class PDFLibrary
	{
		/// <summary>
		/// When null, every method shown returns 0.
		/// </summary>
		private DLL dll;
		/// <summary>
		/// Passed to every native call so that it applies to this instance.
		/// </summary>
		private Int32 instanceID;
		public Int32 StoreCustomDataFromString(String Key, Byte[] NewValue, Int32 Location, Int32 Options)
		{
			if(dll == null) { return 0; }
			// Pinning keeps the array at a fixed address while AddToBuffer reads from
			// AddrOfPinnedObject.
			GCHandle hNewValue = GCHandle.Alloc(NewValue, GCHandleType.Pinned);
			IntPtr pNewValue = dll.DebenuPDFLibraryCreateBuffer(instanceID, NewValue.Length);
			dll.DebenuPDFLibraryAddToBuffer(instanceID, pNewValue, hNewValue.AddrOfPinnedObject(), NewValue.Length);
			Int32 Result =  dll.DebenuPDFLibraryStoreCustomDataFromString(instanceID, Key, pNewValue, Location, Options);
			// The result is kept before the native buffer is released and the pin freed.
			dll.DebenuPDFLibraryReleaseBuffer(instanceID, pNewValue);
			hNewValue.Free();
			return Result;
		}
		public Int32 StringResultLength() 
		{ 
			if(dll == null) { return 0; }
			return dll.DebenuPDFLibraryStringResultLength(instanceID);
		}
		public Int32 TestTempPath()
		{
			if(dll == null) { return 0; }
			return dll.DebenuPDFLibraryTestTempPath(instanceID);
		}
		public Int32 TransformFile(String InputFileName, String Password, String OutputFileName, Int32 TransformType, Int32 Options)
		{
			if(dll == null) { return 0; }
			return dll.DebenuPDFLibraryTransformFile(instanceID, InputFileName, Password, OutputFileName, TransformType, Options);
		}
		public Int32 UnlockKey(String LicenseKey)
		{
			if(dll == null) { return 0; }
			return dll.DebenuPDFLibraryUnlockKey(instanceID, LicenseKey);
		}
		public Int32 Unlocked()
		{
			if(dll == null) { return 0; }
			return dll.DebenuPDFLibraryUnlocked(instanceID);
		}
		public Int32 UpdateAndFlattenFormField(Int32 Index)
		{
			if(dll == null) { return 0; }
			return dll.DebenuPDFLibraryUpdateAndFlattenFormField(instanceID, Index);
		}
		public Int32 UpdateAppearanceStream(Int32 Index)
		{
			if(dll == null) { return 0; }
			return dll.DebenuPDFLibraryUpdateAppearanceStream(instanceID, Index);
		}
		public Int32 UpdateTrueTypeSubsettedFont(String SubsetChars)
		{
			if(dll == null) { return 0; }
			return dll.DebenuPDFLibraryUpdateTrueTypeSubsettedFont(instanceID, SubsetChars);
		}
		public Int32 UseKerning(Int32 Kern)
		{
			if(dll == null) { return 0; }
			return dll.DebenuPDFLibraryUseKerning(instanceID, Kern);
		}
		public Int32 UseUnsafeContentStreams(Int32 SafetyLevel)
		{
			if(dll == null) { return 0; }
			return dll.DebenuPDFLibraryUseUnsafeContentStreams(instanceID, SafetyLevel);
		}
	}
}
