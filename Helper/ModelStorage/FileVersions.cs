namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.ModelStorage
{
   /// <summary>
   /// Streams in the model.sqlite model data format
   /// </summary>
   public enum ModelDataStreamType
   {
      mdstGlobalData = 0,
      mdstHistoryTable,
      mdstElementTable,
      mdstWorksetTable,
      mdstIncrementTable,
      mdstFormats,
      mdstContents,
      mdstPreview,
      mdstBasicFileInfo,
      mdstContentDocuments,
      mdstTransmissionData,
      mdstProjectInformation,
      /// <summary>
      /// Numbered after every Last* marker, so loops bounded by a marker never reach element
      /// streams.
      /// </summary>
      mdstElementStream,

      /// <summary>
      /// These markers are aliases of existing members, not new values. Loops use them as inclusive
      /// upper bounds.
      /// </summary>
      mdstFirstNonElementStream = mdstGlobalData,
      mdstLastNonElementStream2011 = mdstBasicFileInfo,
      mdstLastNonElementStream2012 = mdstTransmissionData,
      mdstLastNonElementStream2013 = mdstProjectInformation,
      mdstLastNonElementStream = mdstLastNonElementStream2013,
   }

   /// <summary>
   /// Stream versions of the basic information file
   /// </summary>
   public enum BasicFileInfoStreamVersion
   {
      BFISV_Orig = 0,
      BFISV_LastSavePath,
      BFISV_DetailedBuildVersion,
      BFISV_OpenWorksetDefault,
      BFISV_IsLT,
      BFISV_CentralModelIdentity,
      BFISV_LocaleWhenSaved,
      BFISV_AllLocalChangesSavedToCentral,
      BFISV_LatestCentralVersionAndEpisode,
      BFISV_UniqueDocumentVersionIdentifier,

      /// <summary>
      /// Equals the number of versions above it. Keep it last when adding a version.
      /// </summary>
      BFISV_Max
   }

   /// <summary>
   /// Plan model work-sharing states
   /// </summary>
   public enum WorksharingState
   {
      WS_Central,
      WS_Local,
      WS_InProgress,
      WS_CreatedLocal,
      WS_MAX
   }

   /// <summary>
   /// Version numbers of model format files supported by the model library
   /// </summary>
   public enum FileVersion 
   { 
      Version_0_0, 
      Version_1_0,
      Version_2_0,
      Version_3_0,
      /// <summary>
      /// Alias of the newest member. Move it whenever a newer version is appended.
      /// </summary>
      LatestVersion = Version_3_0 
   }

   internal enum CRCFileAlgorithmVersion
   {
      CRCFileAlgorithmUndefined,
      CRCFileAlgorithmBasic
   }
}
