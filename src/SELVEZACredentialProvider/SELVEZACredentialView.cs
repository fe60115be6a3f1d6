/*
 * Describes a fixed tile of three fields held in two parallel arrays. A field's index in those
 * arrays is also its field ID, so the descriptor, state and value lookups all index the same
 * position.
 */
using System;
using System.Runtime.InteropServices;

using CredentialProvider.V2.Interop;

namespace SELVEZA.CredentialProvider
{
    /// <summary>
    /// The fields of the tile: the image, the product's name and the submit button next to it.
    /// </summary>
    public class SELVEZACredentialView
    {
        #region fields

        /// <summary>
        /// This array and values must have the same length, since Count comes from this array
        /// alone.
        /// </summary>
        private static readonly _CREDENTIAL_PROVIDER_FIELD_TYPE[] types =
        {
            _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_TILE_IMAGE,
            _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_LARGE_TEXT,
            _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SUBMIT_BUTTON
        };

        private static readonly string[] values = { "Image", "SELVEZA", "Submit" };

        #endregion

        #region properties

        public _CREDENTIAL_PROVIDER_USAGE_SCENARIO UsageScenario { get; set; }

        public int Count => types.Length;

        #endregion

        #region methods

        public void GetFieldState(int dwFieldID, out _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs, out _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE pcpfis)
        {
            // Only the submit button is limited to the selected tile, while the image and the name
            // also show on a deselected tile. An ID outside 0 to 2 throws
            // IndexOutOfRangeException.
            pcpfs = types[dwFieldID] == _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SUBMIT_BUTTON
                ? _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE
                : _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_BOTH;
            pcpfis = _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_NONE;
        }

        public string GetValue(int dwFieldID)
        {
            // This text is also the descriptor's label, so field 1 gives "SELVEZA" both ways.
            return values[dwFieldID];
        }

        /// <summary>
        /// Allocates the descriptor of a field in CoTaskMem memory, which Logon UI frees.
        /// </summary>
        public IntPtr GetFieldDescriptor(int dwIndex)
        {
            // dwFieldID is set from the index, so field 2 is described with ID 2.
            var descriptor = new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR { dwFieldID = (uint)dwIndex, cpft = types[dwIndex], pszLabel = values[dwIndex] };
            var pointer = Marshal.AllocCoTaskMem(Marshal.SizeOf(descriptor));
            // fDeleteOld is false because the fresh block holds no old label to free. The
            // marshaled label string is allocated separately, so the reader has to call
            // DestroyStructure before freeing the block.
            Marshal.StructureToPtr(descriptor, pointer, false);
            return pointer;
        }

        #endregion
    }
}
