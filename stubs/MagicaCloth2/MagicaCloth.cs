// Stand-in for MagicaCloth2.MagicaCloth, ClothProcess and ResultCode: the cloth component keeps the
// parameters and selection the mod gives it, checks them when built and reports the build as done.
// There is no cloth simulation: the vertices stay where skinning puts them.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagicaCloth2
{
    /// <summary>Outcome of a cloth build.</summary>
    public struct ResultCode
    {
        public enum State { None, Success, Error }

        public State Result;

        /// <summary>What went wrong, for an error.</summary>
        public string Message;

        internal static ResultCode Success => new ResultCode { Result = State.Success };
        internal static ResultCode Error(string message) => new ResultCode { Result = State.Error, Message = message };

        public bool IsSuccess() => Result == State.Success;

        public bool IsFaild() => Result == State.Error;

        public string GetResultString() => Result == State.Error ? "Error: " + Message : Result.ToString();
    }

    /// <summary>The running state of one cloth component.</summary>
    public class ClothProcess
    {
        public enum ClothType
        {
            /// <summary>The cloth is a renderer's mesh.</summary>
            MeshCloth = 0,
            /// <summary>The cloth is a bone hierarchy under the root bones.</summary>
            BoneCloth = 1,
        }

        /// <summary>Result of the last build; None until one has run.</summary>
        public ResultCode Result { get; internal set; }
    }

    public class MagicaCloth : MonoBehaviour
    {
        [SerializeField] private ClothSerializeData serializeData = new ClothSerializeData();
        [SerializeField] private ClothSerializeData2 serializeData2 = new ClothSerializeData2();

        public ClothSerializeData SerializeData => serializeData;

        public ClothSerializeData2 GetSerializeData2() => serializeData2;

        public ClothProcess Process { get; private set; } = new ClothProcess();

        /// <summary>Raised once a build has finished (the frame after BuildAndRun), with whether it succeeded.</summary>
        public event Action<MagicaCloth, bool> OnBuildComplete;

        private bool _initialized, _autoBuild = true, _built, _completePending;

        /// <summary>Readies the component to be built; once only.</summary>
        public void Initialize()
        {
            _initialized = true;
        }

        /// <summary>Leaves the build to an explicit BuildAndRun instead of Start.</summary>
        public void DisableAutoBuild()
        {
            _autoBuild = false;
        }

        /// <summary>
        /// Builds the cloth from its parameters and selection. False when the component has been
        /// built already; a build that finds the data wrong returns true and reports the error
        /// through Process.Result and OnBuildComplete, as a running build does.
        /// </summary>
        public bool BuildAndRun()
        {
            if (_built) return false;
            if (!_initialized) Initialize();
            _built = true;
            Process.Result = Check();
            _completePending = true;
            return true;
        }

        private void Start()
        {
            if (_autoBuild && !_built) BuildAndRun();
        }

        private void Update()
        {
            if (!_completePending) return;
            _completePending = false;
            OnBuildComplete?.Invoke(this, Process.Result.IsSuccess());
        }

        // What a build needs: a source (renderers with a mesh, or root bones), and a selection with
        // a place and attribute for each vertex, some of them fixed and some moving.
        private ResultCode Check()
        {
            var data = serializeData;
            if (data.clothType == ClothProcess.ClothType.MeshCloth)
            {
                int meshes = 0;
                foreach (Renderer r in data.sourceRenderers ?? new List<Renderer>())
                {
                    Mesh mesh = r is SkinnedMeshRenderer smr && smr != null ? smr.sharedMesh : null;
                    if (mesh == null) continue;
                    if (!mesh.isReadable) return ResultCode.Error("the mesh " + mesh.name + " cannot be read");
                    meshes++;
                }
                if (meshes == 0) return ResultCode.Error("no source renderer with a mesh");
            }
            else
            {
                if (data.rootBones == null || !data.rootBones.Exists(t => t != null)) return ResultCode.Error("no root bone");
            }

            if (data.paintMode == ClothSerializeData.PaintMode.Texture)
                return data.paintMaps != null && data.paintMaps.Exists(t => t != null) ? ResultCode.Success : ResultCode.Error("no paint map");

            var selection = serializeData2.selectionData;
            if (selection == null || selection.positions == null || selection.attributes == null)
                return ResultCode.Error("no selection data");
            if (selection.positions.Length != selection.attributes.Length)
                return ResultCode.Error("the selection has " + selection.positions.Length + " places but " + selection.attributes.Length + " attributes");
            int fixedCount = 0, moveCount = 0;
            foreach (VertexAttribute a in selection.attributes)
            {
                if (a.IsFixed()) fixedCount++;
                else if (a.IsMove()) moveCount++;
            }
            if (fixedCount == 0) return ResultCode.Error("no fixed vertex");
            if (moveCount == 0) return ResultCode.Error("no moving vertex");
            return ResultCode.Success;
        }
    }
}
