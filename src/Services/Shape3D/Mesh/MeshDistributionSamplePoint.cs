namespace EVNERIA.Services.Shape3D.Mesh
{
        /// <summary>
    /// 参考体 mesh 表面分布采样点（局部坐标）。
    /// </summary>
    internal sealed class MeshDistributionSamplePoint
    {
        /// <summary>局部坐标（未乘参考体 Scale）。</summary>
        internal MeshVector3 LocalPosition { get; set; }
        /// <summary>球面外法线（局部）；内部体积采样时与径向方向一致。</summary>
        internal MeshVector3 LocalNormal { get; set; }
    }
}
