/*
 * Describes a disposable pass that processes atlas tiles. It can take one call per tile, or
 * grouped calls between BeginBatch and EndBatch.
 */
using System;
using UnityEngine;

namespace RuntimeLightbaker.Bake
{
    public interface ITexelBakePass : IDisposable
    {
        bool Ready { get; }
        int  TilesDispatched { get; }
        long TexelSamplesDispatched { get; }

        void SetDirectional(bool on);

        void StepTile(BakeAtlas atlas, in BakeShadeParams p, int passIndex, RectInt tile);

        void BeginBatch(in BakeShadeParams p, int passIndex);
        /// <summary>
        /// Takes no parameters, so it uses those given to the open BeginBatch.
        /// </summary>
        void StepTileBatched(BakeAtlas atlas, RectInt tile);
        void EndBatch();

        void ResetSampleCounts(BakeAtlas atlas);
    }
}
