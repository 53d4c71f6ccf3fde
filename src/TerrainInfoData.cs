/*
 * Stores an LFloat grid flattened row by row into Data and accessed through a two-index indexer.
 */
using MathUtil;

using UnityEngine;

// 地形数据根信息
public class TerrainInfoData : ScriptableObject
{
   /** 缩放系数 */
   public LFloat scaleX;

   /** 缩放系数 */
   public LFloat scaleZ;

   /** X 轴最大数量*/
   public int MaxX;

   /** Y 轴最大数量*/
   public int MaxY;

   /** 数据主体 */
   public LFloat[] Data;

   public LFloat this[int x, int y, bool isScale = true]
   {
     get
     {
       if (isScale)
       {
         // By default the getter divides by scale and truncates, so x=10 with scaleX=2 reads
         // column 5. The setter never scales.
         x = (int)(x / scaleX);
         y = (int)(y / scaleZ);
       }

       return Data[y * MaxX + x];
     }

     set { Data[y * MaxX + x] = value; }
   }
}
