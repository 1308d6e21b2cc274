/*
 * Drives a running map viewer, found by its window class "omapWin", over WM_COPYDATA. Requests are
 * packed into byte buffers, and the object records the viewer hands back are decoded. Sends go
 * through SendMessageToOmap, SendMessagesToOmap or SendIntptrMessageToOmap. Each one finds the
 * window, registers on first use to obtain an app id and viewer version kept in M_iAppID and
 * M_iOmapVer, refuses commands the version cannot take, and re-registers once when a reply fails.
 * Object commands lay out a 16-byte tagOApiObjectOptHdr followed by a payload, copy it to
 * unmanaged memory, send it and free it. The FromBuf methods read the same layouts back and fall
 * back to the NewOmap factory defaults when the sizes do not match.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Text;

namespace OmapInterface
{
    /// <summary>
    /// Holds the registration state in M_iAppID and M_iOmapVer. Both are zeroed when the window is
    /// gone or a reply fails, which makes the next send register again.
    /// </summary>
    public class OMapApiRealize : OMapApi
    {
        #region 结构体
        /// <summary>
        /// Default sequential layout of two doubles, 16 bytes. SetOmapObject writes the bend points
        /// of directions as a run of these.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct tagOApiLatLngV1 {
	        public double lat;
	        public double lng;
        }

        /// <summary>
        /// With default packing, bReal is followed by 7 padding bytes, so x starts at offset 24 and
        /// the point is 80 bytes in all. SetSysCoorPoint copies points at that stride.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct tagOApiRelatePointV1 {
	        public Double lng;
	        public Double lat;
	        public byte bReal;
	        public double x;
	        public double y;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
	        public uint[] ret;
        }

        /// <summary>
        /// Win32 WM_COPYDATA descriptor. This code packs the app id and command into dwData, the
        /// payload length into cbData and the payload address into lpData.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        /// <summary>
        /// Marshals to 16 bytes (2+1+1+4+4+4, every field naturally aligned). This is why the
        /// decoders skip 16 bytes of pBuf and the senders place the payload right after
        /// Marshal.SizeOf of this header. The SetOmapObject overloads carry iPosition in ret.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct tagOApiObjectOptHdr
        {
            public ushort iVersion; //!< 版本号
            public byte iType; //!< 对象类型
            public byte bLlType; //!< 回传坐标类型
            public uint idParent; //!< 父结点id
            public uint idObj; //!< 对象id
            public int ret; //!< 位置
        }

        /// <summary>
        /// With Pack = 1 this is 174 bytes: 100 name bytes, two ints, ten flag bytes, 16 pwd bytes
        /// and 40 ret bytes. GetOmapGroupFromBuf accepts only a payload of exactly that size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct  tagOApiObjGroupV1
        {
      	    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 100)]
            public byte[] strName; //!< 名称
            public int nChild; //!< 子结点。只读
            public int nAllChild; //!< 所有的子结点。只读
            public byte bLoadOk; //!< 成功加载。只读
            public byte bSaveMerge; //!< 保存按合并方式。只读
            public byte bGroup; //!< 结点群。只读
            public byte bAutoLoad; //!< 开机自动加载。
            public byte iShowLevel; //!< 建议的地图显示级别
            public byte iShowLevelMax; //!< 建议的地图显示最大级别
            public byte bCrypt; //!< 压缩和加密。只读
            public byte bReadOnly; //!< 只读方式。只读
            public byte bNotHotId; //!< 非热点工程
            public byte bRelate; //!< 相对坐标工程
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] pwd; //!< 保留。值为0
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
            public uint[] ret; //!< 保留。值为0
        }

        /// <summary>
        /// Packed record of a 4-byte id, a 4-byte type and a 100-byte name, 108 bytes in all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct  tagOApiItemListV1
        {
	        public UInt32 idObj; //!< 对象id
	        public int iType; //!< 对象类型。取值类型OAPI_OBJ_TYPE_GROUP_V1
	        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 100)]
	        public byte[] strName; //!< 若为结点，则表示名称；若为点，则表示第一个文本(字符串名字，或者提示文字) 
        }

        /// <summary>
        /// Embedded inline in tagOApiMapSignV1 through its private field el, so its packed size is
        /// part of every sign record.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct  tagOApiMapSignExtInfo
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 100)]
	        public byte[] strFontName;  //!< 字体名称。1~100。字符串长度必须小于99。
	        public byte bFontZoomWithMap; //!< 字体大小是否随地图缩放而缩放。0-不缩放。1-缩放。缺省1
	        public byte bFontWithBox; //!< 文字和图标一起缩放，0-单独缩放。1-一起缩放
	        public byte iFontAlpha; //!< 字体透明度。0~100。缺省100
	        public byte bFontEffect; //!< 文字效果。0-普通。1-艺术字。缺省0。
	        public byte bFontBkStyle; //!< 文字标识的背景样式。0-普通。1-无。2-圆角。缺省0
	        public byte nFontBindLevel; //!< 字体缩小到此级时，则根据地图绑定选项绑定到相关级别地图级或者隐藏。
	        public byte nFontMinLevel; //!< 字体显示的最大级别。此级表现为字体最小。放大地图，字体大小会变。缺省20。
	        public byte nFontMaxLevel; //!< 字体显示的最小级别。此级表现为字体最大。缩小地图，字体大小会变。缺省0。
	        public int iFontSize; //!< 当电子地图缩放倍率为nMaxFontLevel时，字体大小，缺省0。
	        public UInt32 dwFontClr; //!< 字体颜色。0xBBGGRR.缺省0
	        public UInt32 dwFontBkClr; //!< 字体背景颜色。0xBBGGRR.缺省0
	        public float fFontRotateAngle; //!< 字体旋转角度。0~360。缺省0
	        public byte bNoHotFontEvent; //!< 禁止点击文字事件。0-允许。1-不允许。缺省0
	        public Int64 idExt; //!< 扩展使用
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
            public Int64[] idExtBak;
        }

        /// <summary>
        /// Sent and read back followed by a 4-byte comment length and the comment bytes. The inline
        /// pstrComment array holds 8 bytes, while the full comment travels in that trailer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct  tagOApiMapSignV1
        {
	        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 100)]
            public byte[] strName; //!< 名称，或者语音播报的文字。0~4000
	        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
	        public byte[] pstrComment; //!< 注释，提示文字。0~4000
	        public double lat; //!< 坐标维度
	        public double lng; //!< 坐标经度
	        public byte bRealLl; //!< 为真实坐标，否则为火星坐标。如果pstrComment=="no1097_jump",则lat为yAxis,lng为xAxis。
	        public int iAltitude; //!< 高度。米。-999999999~999999999。缺省999999999
	        public int iTime; //!< 纪录时间。UTC时间1970至今天数。-32768~32768。缺省0
	        public byte bEditMode; //!< 编辑模式，0-正常，1-点坐标无效，只能移动位置
	        public byte iOverlayIdx; //!< 图层索引。0~3。缺省0
	        public byte iSignAlignFlag; //!< 对齐方式的值可以取以下组合：OMAP_SHAPE_ALIGN_LEFT、OMAP_SHAPE_ALIGN_RIGHT、OMAP_SHAPE_ALIGN_H_CENTER、OMAP_SHAPE_ALIGN_TOP、OMAP_SHAPE_ALIGN_BOTTOM、OMAP_SHAPE_ALIGN_V_CENTER、OMAP_SHAPE_ALIGN_CENTER。建议值：5。
	        public int iSignPic; //!< 图片序号。0x0006802~0x000ffff。详见127页。缺省0x0006809
	        public UInt32 dwSignClr; //!< 图标颜色。红绿蓝。0x005f90d0。缺省0
	        public byte iPicScale; //!< 图标大小。
	        public byte iTxtType; //!< 文字类型。用户自定义ID。缺省0
	        public byte iShowLevel; //!< 建议显示电子地图级别。缺省10。
	        public byte iShowLevelMax; //!< 建议显示最大的电子地图级别。缺省19。
	        /// <summary>
	        /// Private and set nowhere here, so it stays zeroed in new signs and keeps whatever
	        /// bytes BytesToStruct read for decoded ones.
	        /// </summary>
	        private tagOApiMapSignExtInfo el;
	        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
	        public uint[] ret; //!< 保留
        }

        /// <summary>
        /// Embedded as mtd in tagOApiMapTrackV1; NewOmapTrack sets its width, alpha and color.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct tagOApiMapTrackDraw
        {
	        public UInt32 dwLineClr; //!< 线条颜色。缺省0x0000ff
	        public int iLineWidth; //!< 线条宽度。缺省6
	        public byte iLineAlpha; //!< 线条alpha值。0~100。缺省60
	        public byte iShowType; //!< 显示样式。点的值不能为0。取以下组合，缺省7：OMAP_TRACK_SHOWTYPE_LINE、OMAP_TRACK_SHOWTYPE_POINT
	        public byte iLineType; //!< 线条样式。取以下值之一。缺省2：OMAP_TRACK_LINETYPE_BULGE、OMAP_TRACK_LINETYPE_POINT
	        public byte bNeedDrawDetail; //!< 显示细部。0-使用通用显示。1-自定义电子地图显示级别
	        public byte bClose; //!< 闭环状态。0-不闭环。1闭环
        }

        /// <summary>
        /// On the wire a track is followed by the comment length, the comment, padding up to an
        /// aligned length, and then nMtp points. nMtp therefore sizes both the buffer SetOmapObject
        /// builds and the length check GetOmapTrackFromBuf makes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct tagOApiMapTrackV1
        {
	        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 100)]
	        public byte[] strName; //!< 名称
	        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
	        public byte[] pstrComment; //!< 注释
	        public double dAlign2; //!< 第二次加载追加8字节的结构者，需要8字节对齐
	        public int nMtp; //!< 点个数
	        public byte bRealLl; //!< 为真实坐标，否则为火星坐标。如果pstrComment=="no1097_jump",则lat为yAxis,lng为xAxis。
	        public byte iTrackType; //!< 表示轨迹类型。
	        public byte iOverlayIdx; //!< 图层索引。0~3。缺省0
	        public byte iShowLevel; //!< 建议显示电子地图级别。缺省10。
	        public byte iShowLevelMax; //!< 建议显示最大的电子地图级别。缺省19。
	        public byte bShowName; //!< 是否显示名称-1/0。缺省-1。
	        public byte bEdit; //!< 是否允许编辑。0不允许，1-允许。缺省1 
	        public byte iCustomType1; //!< 用户自定义。0或者1
	        public byte iCustomType2; //!< 用户自定义。0或者1
	        public byte iCustomType3; //!< 用户自定义。0或者1
	        public byte iCustomType4; //!< 用户自定义。0或者1
	        public int dwCustom1; //!< 用户自定义。
	        public int dwCustom2; //!< 用户自定义。
	        public tagOApiMapTrackDraw mtd;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
	        public uint[] ret; //!< 保留
        }

        /// <summary>
        /// Packed to 44 bytes (8+8+4+4+8+4+8). The point runs of tracks and shapes use this stride.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct tagOApiMapTrackPointV1
        {
	        public double lat; //!< ≈纬度
	        public double lng; //!< ≈经度
	        public int time; //!< 纪录时间。UTC时间1970至今天数。
	        public int iAltitude; //!< 高度。米。-999999999~999999999。时间-1000为无效
	        public double dCadBulge; //!< bulge是弧线的凸度，它是始点到终点的弦矢独立的比值，弧线沿弯曲方向为正，反方向为负
	        public int iCadRet; //!< CAD相关
	        public double dd;
            /// <summary>
            /// A nested type declaration, not a field, so it adds nothing to the 44-byte layout.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Pack = 1)]
            private struct tagCadLwpLineWidth
            {
                public float fWidStart;
                public float fWidEnd;
            };            
        };
   
        /// <summary>
        /// Start, end and eight via points of 16 bytes each, plus the mode. Embedded in
        /// tagOApiMapDirectionsV1 as dirSrh.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct tagMapDirectionsSrh
        {
	        public tagOApiLatLngV1 mpStart;
	        public tagOApiLatLngV1 mpEnd;
	        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
	        public tagOApiLatLngV1[] mpVia;
	        public int iDirMode;
        }

        /// <summary>
        /// Followed on the wire by the comment trailer, alignment padding, nUnit unit records, and
        /// then the bend points of all units.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct tagOApiMapDirectionsV1
        {
	        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 100)]
            public byte[] strName; //!< 名称
	        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
	        public byte[] pstrComment; //!< 注释
	        public double dAlign1; //!< 第二次加载追加8字节的结构者，需要8字节对齐
	        public int nUnit; //!< 单位点个数
        	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
	        public byte[] strTitle; //!< 线路标题
	        public tagMapDirectionsSrh dirSrh; //!< 起始点和途经点，搜索参数
	        public byte bEdit; //!< 是否允许编辑。0不允许，1-允许。缺省1 
	        public byte iLineWidth; //!< 线条宽度。缺省6
	        public byte iLineAlpha; //!< 线条alpha值。0~100。缺省60
	        public uint dwLineClr; //!< 线条颜色。缺省0xff0000
	        public byte iOverlayIdx; //!< 图层索引。0~3。缺省0
	        public byte bRealLl; //!< 忽略
	        public byte iShowLevel; //!< 建议显示电子地图级别。缺省10。
	        public byte iShowLevelMax; //!< 建议显示最大的电子地图级别。缺省19。
        	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
            public UInt32[] ret; //!< 保留
        }

        /// <summary>
        /// nLl counts the bend points of this unit. SetOmapObject sums nLl over all units to know
        /// how many entries of llList to send.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct tagOApiMapDirectionsUnitV1
        {
	        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public byte[] strTitle; //!< 单位标题
	        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1280)]
            public byte[,] strSubTitle; //单位子标题
	        public int nSubCount; //!< 单位子标题个数
	        public Int16 iType; //!< 转弯类型。参见OAPI_DIRECTIONS_TYPE_XXXX定义
	        public int nLl; //!< 弯曲点个数
	        public Double dAlign1; //!< 第一次加载追加8字节的结构者，需要8字节对齐
         }

        /// <summary>
        /// In-memory holder. Its array has no MarshalAs, and SetOmapObject marshals its entries one
        /// at a time rather than the struct itself.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct tagOApiMapDirectionsUnitV2
        {
            public tagOApiLatLngV1[] llList;
        }

        /// <summary>
        /// In-memory holder for the unit array, read element by element in SetOmapObject.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct tagOApiMapDirectionsV2
        {
	        public tagOApiMapDirectionsUnitV1[] pUnit;
        }

        /// <summary>
        /// Same wire order as a track: record, comment length, comment, padding, then nMtp points.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct tagOApiMapShapeV1
        {
        	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 100)]
            public byte[] strName; //!< 名称
        	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
	        public byte[] pstrComment; //!< 注释
	        public double dAlign1; //!< 第二次加载追加8字节的结构者，需要8字节对齐
	        public int nMtp; //!< 点个数
	        public byte bRealLl; //!< 为真实坐标，否则为火星坐标。如果pstrComment=="no1097_jump",则lat为yAxis,lng为xAxis。
	        public byte iShowFlag; //!< 图形类型。0-椭圆/圆，1-多边形/矩形
	        public byte iOverlayIdx; //!< 图层索引。0~3。缺省0
	        public double dStartAngle; //!< 起始角度(正东方向为0度，顺时针方向为正，逆时针方向为负) -180~180度
	        /// <summary>
	        /// Private with no setter here, so it goes out as 0 unless the record came from
	        /// GetOmapShapeFromBuf.
	        /// </summary>
	        private double dEndAngle; //!< 结束角度(正东方向为0度，顺时针方向为正，逆时针方向为负) -180~180度
	        public byte iLineWidth; //!< 线条宽度。缺省6
	        public byte iLineAlpha; //!< 线条alpha值。0~100。缺省60
	        public byte iAreaAlpha; //!< 面透明度。0~100。缺省60
	        public byte bEditMode; //!< 编辑模式，0-正常，1-点坐标无效，只能半径和角度等处理
	        public byte iShowLevel; //!< 建议显示电子地图级别。缺省10。
	        public byte iShowLevelMax; //!< 建议显示最大的电子地图级别。缺省19。
	        public byte iOuterRgnIdx; //!< 外/里严匹边框的区域值
	        public uint dwLineClr; //!< 线条颜色。缺省0x0000ff
	        public uint dwAreaClr; //!< 面填充颜色。缺省0x0000ff
	        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
	        public UInt32[] ret; //!< 保留
        }

        /// <summary>
        /// In-memory holder for shape points, read element by element in SetOmapObject.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct tagOApiMapShapeV2
        {
            public tagOApiMapTrackPointV1[] pMtp;
        }

        /// <summary>
        /// In-memory holder for track points, read element by element in SetOmapObject.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct tagOApiMapTrackV2
        {
            public tagOApiMapTrackPointV1[] pMtp;
        }

        /// <summary>
        /// Packed to 36 bytes (8+4+8+8+4+4). SendMessagesToOmap copies nData / size bytes per
        /// record, so nData should be size times this.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct tagOPhotoMapPic
        {
	        public Int64 idPic; //!< 图片序号。0-表示只有纬度经度。4字节对齐
	        public uint tmPhoto; //!< 纬度1970至今天的秒。0-表示ANSI C时间错误
	        public double lat; //!< 纬度
	        public double lng; //!< 维度
	        public Int32 iAction; //!< 1添加/修改/2删除/3仅添加/4.仅更新。4字节对齐。
        	public Int32 iTmp; //!< 保留。
        }

        /// <summary>
        /// Packed to 17 bytes and embedded in the location and geocode records.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct tagOmapLatlng
        {
        	public double lat; //!< 坐标维度
	        public double lng; //!< 坐标经度
	        public byte bReal; //!< 为真实坐标，0为火星坐标
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct tagOmapGeoDecode
        {
	        public tagOmapLatlng oll;
	        public int nLevel; //!< 设定的级别，比如Android/iPhone电子地图需要转换级别，如 <= 20，内部使用 2^n保存， /216
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1024)]
	        public byte[] strArea; //!< 出错
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct tagOmapLocation
        {
	        public tagOmapLatlng ll;
	        public int iMapID; //!< 地图类型
	        public int iMapLevel; //!< 地图级别。1 ~ 19
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct tagOmapLocationExt
        {
	        public tagOmapLocation ol;
	        public byte bActive; //!< 是否激活显示。缺省1
	        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
	        public UInt32[] ret; //!< 保留设置为0
        }

        /// <summary>
        /// Packed to 85 bytes: 32 for the corners, then 1, 8 and 4, and 40 for ret. GetOmapMapData
        /// sends it after the 16-byte header, 101 bytes in all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct tagOmapGetMap
        {
        	public double x_lng1; //!< 左上角
	        public double y_lat1;
	        public double x_lng2; //!< 右下角
	        public double y_lat2;
	        public byte bRealLl; //!< 2-火星
	        public Int64 iMaxPixel;
	        public int iMaxLevel; //!< < 1
	        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
	        public int[] ret; //!< 保留
        }

        /// <summary>
        /// Packed to 304 bytes (4+4+256+40). SetOmapButton appends it to the header for a 320-byte
        /// message.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct tagOMapBtnInfo
        {
	        public int ret0;    
	        public int iAdd; //!< 操作方式。0-添加。1-删除
	        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
	        public byte[] strTip; //!< 提示标签
	        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
	        public int[] ret1;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct tagOApiSysCoorInfo
        {
	        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
            public int[] ret; //!< 保留
	        public int iCoorType;
	        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
	        public byte[] hash; //!< 系统坐标哈希值,== OApiCalcHash
	        public int nInfoLen; //!< strInfo实际长度
	        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
	        public byte[] strInfo; //!< 不定长结构8字节对齐申请  @SEE OApiAllocSysCoor
        }
        #endregion 结构体

        #region 自构函数
        /// <summary>
        /// Binds the ANSI entry point. The WM_COPYDATA payload is raw bytes, so the character set
        /// does not change what is sent. The return is the value the viewer's handler gives back.
        /// </summary>
        [DllImport("User32.dll", EntryPoint = "SendMessageA", CharSet = CharSet.Ansi)]
        public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, ref COPYDATASTRUCT pcd);
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        /// <summary>
        /// Typed bindings of the C runtime memcpy. count bytes go from src into dest, so count must
        /// not exceed the size of either argument.
        /// </summary>
        [DllImport("msvcrt.dll", EntryPoint = "memcpy", CharSet = CharSet.Unicode, ExactSpelling = false, CallingConvention = CallingConvention.Cdecl)]
        static extern void MemCopy(ref tagOApiObjectOptHdr dest, ref tagOApiObjGroupV1 src, int count);
        [DllImport("msvcrt.dll", EntryPoint = "memcpy", CharSet = CharSet.Unicode, ExactSpelling = false, CallingConvention = CallingConvention.Cdecl)]
        static extern void MemCopy(ref tagOApiLatLngV1 dest, byte[] src, int count);

        /// <summary>
        /// Takes the bytes of strUtf8 from Encoding.Default and decodes them with UTF-8 rules into
        /// zero-terminated UTF-16 units. Without a utf16 buffer it allocates the byte count plus
        /// one, enough because each unit consumes at least one byte. A zero byte, a stray or bad
        /// continuation byte, or 0xFE/0xFF ends the output. Lead bytes of 4- to 6-byte forms are
        /// skipped with their continuation bytes. Example: C3 A9 gives ((0xC3 &amp; 0x1F) &lt;&lt;
        /// 6) + (0xA9 &amp; 0x3F) = 192 + 41 = 233, U+00E9.
        /// </summary>
        public ushort[] OApiUtf8ToUtf16(string strUtf8, ushort[] utf16, //output
            int[] pnU16 //output, *pnU16返回有效数据个数
            )
        {
            int u8count = Encoding.Default.GetByteCount(strUtf8);
            ushort[] wsString;
            byte[] strbyte;
            int i;
            int l;
            if(utf16 != null) wsString = utf16;
            else wsString = new ushort[u8count + 1];
            if(pnU16 != null) pnU16[0] = 0;
            strbyte = Encoding.Default.GetBytes(strUtf8);
	        for (i = 0, l = 0; l < u8count; l ++)
	        {
			    if(strbyte[l] == 0) break;
			    if(strbyte[l] < 0x80) wsString[i ++] = strbyte[l];
			    else if(strbyte[l] >= 0xC0 && strbyte[l] < 0xE0)
			    {
				    // Keeps the continuation reads inside the array: a two-byte lead in the last
				    // position, or a three-byte lead in the last two, stops the decode.
				    if (l >= u8count - 1) break;
				    if((strbyte[l + 1] & (0xC0)) != 0x80) break;
				    wsString[i ++] = (ushort)(((strbyte[l] & 0x1F) << 6)+(strbyte[l + 1] & 0x3F));
				    l ++;
			    }
			    else if(strbyte[l] >= 0xE0 && strbyte[l] < 0xF0)
			    {
				    if (l >= u8count - 2) break;
				    if((strbyte[l + 1] & (0xC0)) != 0x80) break;
				    if((strbyte[l + 2] & (0xC0)) != 0x80) break;
				    wsString[i ++] = (ushort)(((strbyte[l] & 0x0F) << 12) + ((strbyte[l + 1] & 0x3F) << 6) + (strbyte[l + 2] & 0x3F));
				    l += 2;
			    }
			    else if(strbyte[l] >= 0xF0 && strbyte[l] < 0xF8)
			    {
				    l += 3;
			    }
			    else if(strbyte[l] >= 0xF8 && strbyte[l] < 0xFC)
			    {
				    l += 4;
			    }
			    else if(strbyte[l] >= 0xFC && strbyte[l] < 0xFE)
			    {
				    l += 5;
			    }
			    else break;
	        }
            // Terminates after the last unit. A caller-supplied utf16 must have room for the units
            // plus this zero, and pnU16[0] then holds the count without it.
            wsString[i] = 0;
	        if(pnU16 != null) pnU16[0] = i;
		    return wsString;
        }

        /**
        UTF16字符串转换为UTF8字符串。返回不带'\0'的字符串数组长度。Linux支持UTF32字符串转换输出为UTF8字符串。
        */
        private int OApiUtf16ToUtf8(
            ushort[] wsUtf16, //input, UTF16字符串
            byte[] strUtf8, //output, UTF8字符串
            int nBuf //input, 输出字符串的缓冲区长度
            )
        {
            int i;
            int n = 0;
	       // Reads until a zero unit, so wsUtf16 must contain one. n < nBuf - 1 and the per-branch
	       // checks keep a byte free for the terminator and stop rather than write a partial
	       // sequence. Units from 0x800 up, surrogates included, each become three bytes: 0x4E2D
	       // gives 0xE4, 0xB8, 0xAD.
	       for (i = 0; wsUtf16[i] != 0 && n < nBuf - 1; i ++)
		    {
			    if (wsUtf16[i] < 0x80) strUtf8[n ++] = (byte)wsUtf16[i];
			    else if (wsUtf16[i] < 0x0800)
			    {
				    if(n >= nBuf - 2) break;
				    strUtf8[n ++] = (byte)((wsUtf16[i] >> 6) | 0xC0);
				    strUtf8[n ++] = (byte)((wsUtf16[i] & 0x3F) | 0x80);
			    }
			    else
			    {
				    if(n >= nBuf - 3) break;
				    strUtf8[n ++] = (byte)((wsUtf16[i] >> 12) | 0xE0);
				    strUtf8[n ++] = (byte)(((wsUtf16[i] >> 6) & 0x3F) | 0x80);
				    strUtf8[n ++] = (byte)((wsUtf16[i] & 0x3F) | 0x80);
		        }
		    }
		    strUtf8[n] = 0;
		    return n;
        }

        /// <summary>
        /// Returns a header with iVersion 101 and every other field zero. Callers fill idObj,
        /// idParent, iType and ret themselves.
        /// </summary>
        private tagOApiObjectOptHdr OApiNewOptHdr(int iExtLen)
        {
	        tagOApiObjectOptHdr hdr = new tagOApiObjectOptHdr();
            hdr.iVersion = 101;
            return hdr;
        }
        #endregion 自构函数

        #region 成员函数
        /// <summary>
        /// Clears the app id and viewer version and zeros the first 100 entries of
        /// M_wsAppClassName. With M_iAppID at 0, the next send registers again.
        /// </summary>
        public void OMapApi()
        {
	        M_iAppID = 0;
	        M_iOmapVer = 0;
	        for(int i = 0; i < 100; i ++)
		        M_wsAppClassName[i] = 0;
        }

        /**
        将数组拷贝成byte[]
        */
        public static byte[] setByte2(string str, int len)
        {
            // Re-encodes str from its Encoding.Default bytes into UTF-16LE, copies the result into
            // a len-byte array and zero-fills the rest. len must be at least the UTF-16 byte
            // count. RegisterToOmap passes (Length + 1) * 2, so "abc" becomes 6 text bytes and a
            // 2-byte zero terminator.
            byte[] b = Encoding.Default.GetBytes(str);
            
            //这个编码格式的关键是"Encoding.Unicode"
            byte[] newb = Encoding.Convert(Encoding.Default, Encoding.Unicode, b);

            //简单赋值
            byte[] target = new byte[len];
            //先拷贝编码
            for (int i = 0; i < newb.Length; i++)
            {
                target[i] = newb[i];
            }

            //然后给末尾添0
            for (int j = newb.Length; j < len; j++)
            {
                target[j] = 0;
            }

            return target;
        }

        /// <summary>
        /// Registers by sending the wide class name with command OMAP_WIN_CMD_REGISTER. The reply
        /// becomes M_iAppID, and 0 means registration failed. On success it asks for the version
        /// with an empty message whose dwData holds the new id in its upper 16 bits. If no window
        /// exists it returns and leaves the state untouched.
        /// </summary>
        private void RegisterToOmap()
        {
            IntPtr hwndTaget;
            hwndTaget = FindWindow("omapWin", null);
            if(hwndTaget == IntPtr.Zero) return;

            byte[] className = setByte2(OMapApiRealize.APP_CLASS_NAME, (OMapApiRealize.APP_CLASS_NAME.Length + 1) * 2);
	        int cb = className.Length;

	        COPYDATASTRUCT data = new COPYDATASTRUCT();
	        data.dwData = (IntPtr)OMapApiRealize.OMAP_WIN_CMD_REGISTER;
            data.cbData = cb;
            
            // Pinning keeps the array at a fixed address while SendMessage runs. SendMessage waits
            // for the reply, so the handle can be freed right after it returns.
            GCHandle hObject = GCHandle.Alloc(className, GCHandleType.Pinned); // 类似于fixed()
            IntPtr pObject = hObject.AddrOfPinnedObject();
            Marshal.Copy(className, 0, pObject, cb);

	        data.lpData = pObject;
            M_iAppID = SendMessage(hwndTaget, OMapApiRealize.WM_COPYDATA, OMapApiRealize.OMAP_WIN_API_FLAG, ref data);
            hObject.Free();
	        if(M_iAppID != 0)
	        {
		        COPYDATASTRUCT data1 = new COPYDATASTRUCT();
		        data1.dwData = (IntPtr)((M_iAppID << 16) | OMapApiRealize.OMAP_WIN_CMD_GET_VERSION);
		        M_iOmapVer = SendMessage(hwndTaget, OMapApiRealize.WM_COPYDATA, OMapApiRealize.OMAP_WIN_API_FLAG, ref data1);
		        // A negative version reply is stored as 0, which CmdCheck treats like any other
		        // version below 621.
		        if(M_iOmapVer < 0)
		        {
			        M_iOmapVer = 0;
		        }
	        }
        }

        /// <summary>
        /// Lets every command through from version 621 up. Below that, including 0 after a failed
        /// version query, the button, map data, system coordinate and delete commands are refused,
        /// which the senders report as -3.
        /// </summary>
        private bool CmdCheck(int iCmdId)
        {
            if(M_iOmapVer < 621) {
		        switch(iCmdId)
		        {
            case OMAP_API_CMD_SET_BTN:
            case OMAP_API_CMD_GET_MAP_DATA:
            case OMAP_API_CMD_SET_SYS_COOR_POINT:
            case OMAP_API_CMD_GET_SYS_COOR_INFO:
			        return false;
		        default:
			        break;
		        }
		        if(iCmdId == OMAP_API_CMD_DEL_OBJ) return false;
	        }
            return true;
        }
        

        /// <summary>
        /// Marshals pData into a freshly allocated, pinned nData-byte buffer, so nData must be at
        /// least Marshal.SizeOf of the struct; the helpers below pass exactly that. A null pData
        /// sends the command with no payload.
        /// </summary>
        public int SendMessageToOmap(int iCmdId, object pData, int nData)
        {
            IntPtr hwndTaget;
            hwndTaget = FindWindow("omapWin", null);
            if(hwndTaget == IntPtr.Zero) 
            {
                M_iAppID = 0;
                M_iOmapVer = 0;
                return -1;
            }

	        if(M_iAppID == 0) RegisterToOmap();
	        if(M_iAppID == 0) return -2;

	        if(!CmdCheck(iCmdId)) return -3;

	        COPYDATASTRUCT data = new COPYDATASTRUCT();
	        GCHandle hObject = new GCHandle();
	        if(pData != null)
	        {
                byte[] buf = new byte[nData];
                hObject = GCHandle.Alloc(buf, GCHandleType.Pinned); // 类似于fixed()
                IntPtr pObject = hObject.AddrOfPinnedObject();
                Marshal.StructureToPtr(pData, pObject, true);

		        data.lpData = pObject;
	        }
	        else
		        data.lpData = IntPtr.Zero;
	        // dwData carries the app id in the upper 16 bits and the command in the lower 16. App
	        // id 2 and command 5 give (2 << 16) | 5 = 131077.
	        data.dwData = (IntPtr)((M_iAppID << 16) | iCmdId);
            data.cbData = nData;
	        int ret = SendMessage(hwndTaget, OMapApiRealize.WM_COPYDATA, OMapApiRealize.OMAP_WIN_API_FLAG, ref data);

	        int needreg = 0;
	        // A reply that IS_OMAP_API_INTERRUPT_ERR flags becomes the return value and is cleared
	        // from ret, so it does not start a re-registration.
	        if(IS_OMAP_API_INTERRUPT_ERR(ret))
	        {
		        needreg = ret;
		        ret = 0;
	        }

	        // On failure the app registers again and resends the command once under its new app
	        // id. A second negative reply is returned as it comes. The viewer's positive reply is
	        // never returned; success returns 0.
	        if (ret < 0) // 注册应用后再做
	        {
		        // Zeroing both fields before RegisterToOmap means a failed registration leaves no
		        // stale id, and the next call tries again.
		        M_iAppID = 0;
		        M_iOmapVer = 0;
		        RegisterToOmap();
		        // The payload buffer is still pinned here, so the resend reuses data with only
		        // dwData rebuilt for the new id.
		        data.dwData = (IntPtr)((M_iAppID << 16) | iCmdId);
		        if(M_iAppID == 0) ret = -2;
		        else if(!CmdCheck(iCmdId)) ret = -3;
		        else ret = SendMessage(hwndTaget, WM_COPYDATA, OMAP_WIN_API_FLAG, ref data);
		        if(ret < 0) needreg = ret;
	        }
	        // Freed only after the last send, whichever path ran. A GCHandle made with new is not
	        // allocated, so the null-payload path skips Free.
	        if(hObject.IsAllocated) hObject.Free();

	        // The return is 0 for a delivered command, -1 if no viewer window exists, -2 if
	        // registration failed, -3 if the viewer version rejects the command, or the negative
	        // code the viewer sent.
	        return needreg;
        }

        /// <summary>
        /// Same flow as the overload above, but plResult receives the raw reply of the first send,
        /// and of the resend when one happens. A positive value from the viewer therefore reaches
        /// the caller even though the return value is 0.
        /// </summary>
        public int SendMessageToOmap(int iCmdId, object pData, int nData, ref Int64 plResult)
        {
            IntPtr hwndTaget;
            hwndTaget = FindWindow("omapWin", null);
            if(hwndTaget == IntPtr.Zero) 
            {
                M_iAppID = 0;
                M_iOmapVer = 0;
                return -1;
            }

	        if(M_iAppID == 0) RegisterToOmap();
	        if(M_iAppID == 0) return -2;

	        if(!CmdCheck(iCmdId)) return -3;
	        COPYDATASTRUCT data = new COPYDATASTRUCT();
	        GCHandle hObject = new GCHandle();
	        if(pData != null)
	        {
                byte[] buf = new byte[nData];
                hObject = GCHandle.Alloc(buf, GCHandleType.Pinned); // 类似于fixed()
                IntPtr pObject = hObject.AddrOfPinnedObject();
                Marshal.StructureToPtr(pData, pObject, true);
		        data.lpData = pObject;
	        }
	        else
		        data.lpData = IntPtr.Zero;
	        data.dwData = (IntPtr)((M_iAppID << 16) | iCmdId);
            data.cbData = nData;
	        int ret = SendMessage(hwndTaget, OMapApiRealize.WM_COPYDATA, OMapApiRealize.OMAP_WIN_API_FLAG, ref data);

            plResult = ret;

	        int needreg = 0;
	        if(IS_OMAP_API_INTERRUPT_ERR(ret))
	        {
		        needreg = ret;
		        ret = 0;
	        }

	        if (ret < 0) // 注册应用后再做
	        {
		        M_iAppID = 0;
		        M_iOmapVer = 0;
		        RegisterToOmap();
		        data.dwData = (IntPtr)((M_iAppID << 16) | iCmdId);
		        if(M_iAppID == 0) ret = -2;
		        else if(!CmdCheck(iCmdId)) ret = -3;
		        else plResult = ret = SendMessage(hwndTaget, WM_COPYDATA, OMAP_WIN_API_FLAG, ref data);
		        if(ret < 0) needreg = ret;
	        }
	        if(hObject.IsAllocated) hObject.Free();

	        return needreg;

        }

        /// <summary>
        /// Sends one point with bReal 0 when bGcj02 is true and 1 otherwise; the send status is
        /// discarded.
        /// </summary>
        public void SetOmapTmpSign(double lat, double lng, bool bGcj02)
        {
            tagOmapLatlng ll = new tagOmapLatlng();
            ll.bReal = (byte)(bGcj02 ? 0 : 1);//!< 为真实坐标，否则为火星坐标
            ll.lat = lat;
            ll.lng = lng;
            SendMessageToOmap(OMAP_WIN_CMD_SET_LATLNG, ll, Marshal.SizeOf(ll));
        }

        /// <summary>
        /// Uses the same coordinate flag as SetOmapTmpSign. nLevel stays 0 and the send status is
        /// discarded.
        /// </summary>
        public void GeoDecodeLatlng(double lat, double lng, bool bGcj02)
        {
            tagOmapGeoDecode dc = new tagOmapGeoDecode();
            dc.oll.bReal = (byte)(bGcj02 ? 0 : 1);
            dc.oll.lat = lat;
            dc.oll.lng = lng;
            SendMessageToOmap(OMAP_WIN_CMD_LATLNG_GEOCODE, dc, Marshal.SizeOf(dc));
        }

        /// <summary>
        /// bReal stays 0 here; SetOmapLevelAndLocationExt is the variant that lets the caller
        /// choose it and the bActive flag.
        /// </summary>
        public int SetOmapLevelAndLocation(int iMapID, int iMapLevel, double lng, double lat)
        {
	        tagOmapLocation ol = new tagOmapLocation();
	        ol.iMapID = iMapID;
	        ol.iMapLevel = iMapLevel;
	        ol.ll.lat = lat;
	        ol.ll.lng = lng;
	        return SendMessageToOmap(OMAP_WIN_CMD_SET_MAP_LOCATION, ol, Marshal.SizeOf(ol));
        }

        public int SetOmapLevelAndLocationExt(int iMapID, int iMapLevel, double x_lng, double y_lat, byte bActive, byte bReal)
        {
	        tagOmapLocationExt ol = new tagOmapLocationExt();
	        ol.ol.iMapID = iMapID;
	        ol.ol.iMapLevel = iMapLevel;
	        ol.ol.ll.lat = y_lat;
	        ol.ol.ll.lng = x_lng;
	        ol.ol.ll.bReal = bReal;
	        ol.bActive = bActive;
	        return SendMessageToOmap(OMAP_WIN_CMD_SET_MAP_LOCATION_EXT, ol, Marshal.SizeOf(ol));
        }

        /// <summary>
        /// Command only, sent with no payload; the status is discarded.
        /// </summary>
        public void CleanOmapTmpObject()
        {
            SendMessageToOmap(OMAP_WIN_CMD_CLEAN_TMP_OBJ, null, 0);
        }

        /// <summary>
        /// idParent 0 is sent as 1, the same id the SetOmapObject overloads substitute when both
        /// ids are 0. The return is the send status, not the list.
        /// </summary>
        public int GetOmapObjectList(uint idParent)
        {
            tagOApiObjectOptHdr hdr = OApiNewOptHdr(0);
            hdr.idObj = idParent == 0 ? 1 : idParent;
            return SendMessageToOmap(OMAP_API_CMD_GET_OBJ_LIST, hdr, Marshal.SizeOf(hdr));
        }

        /// <summary>
        /// Only idObj and bLlType are filled in the header. The return is the send status from
        /// SendMessageToOmap.
        /// </summary>
        public int GetOmapObject(uint idObj, byte bLlType)
        {
            tagOApiObjectOptHdr hdr = OApiNewOptHdr(0);
	        hdr.idObj = idObj;
	        hdr.bLlType = bLlType; //!< 回传坐标类型。0-百度，1-火星，2=WGS-84，128-相对坐标
	        return SendMessageToOmap(OMAP_API_CMD_GET_OBJ, hdr, Marshal.SizeOf(hdr));
        }

        /// <summary>
        /// 删除对象
        /// </summary>
        /// <param name="pidList">对象列表</param>
        /// <param name="nId">对象列表的个数</param>
        /// <returns>0-发送成功。-1-omap未启动。-2-注册应用出错。-5-不支持的命令</returns>
        public int DelOmapObject(UInt32[] pidList, int nId)
        {
	        // An empty or negative count returns -4 before the window is looked up.
	        if(nId <= 0) {
		        return -4;
	        }
            tagOApiObjectOptHdr hdr = OApiNewOptHdr(nId * 4);
	        // The message is the 16-byte header followed by nId ids of 4 bytes each, in machine
	        // byte order: three ids give 16 + 12 = 28 bytes. pidList must hold at least nId
	        // entries.
	        int len = Marshal.SizeOf(hdr) + nId * 4;
            byte[] buf = new byte[len];
            byte[] data = new byte[nId * 4];
            for (int i = 0; i < nId; i++)
            {
                byte[] b = BitConverter.GetBytes(pidList[i]);
                Array.Copy(b, 0, data, i * 4, 4);
            }

            // The header is marshaled through a scratch block into buf. buf is then copied to a
            // second unmanaged block that stays valid while SendIntptrMessageToOmap runs and is
            // freed after it returns; the other raw-buffer senders below repeat this pattern.
            IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(hdr));
            Marshal.StructureToPtr(hdr, p, true);
            Marshal.Copy(p, buf, 0, len - nId * 4);
            Array.Copy(data, 0, buf, len - nId * 4, nId * 4);  
            Marshal.FreeHGlobal(p); 

            IntPtr ptr = Marshal.AllocHGlobal(len);
            Marshal.Copy(buf, 0, ptr, len); 
            // Sent as one raw byte block through SendIntptrMessageToOmap. Below version 621,
            // CmdCheck refuses this command and -3 comes back.
            int ret = SendIntptrMessageToOmap(OMAP_API_CMD_DEL_OBJ, ptr, len);
            Marshal.FreeHGlobal(ptr);
            return ret;

        }

        /// <summary>
        /// 获取选中的对象,最多10个选中的对象id。（return >= 0）表示实际选中对象id的个数
        /// </summary>
        /// <param name="iFlag">55-返回墨卡托坐标</param>
        public int GetOmapSelectList(int iFlag)
        {
            // The message is the header plus iFlag as a 4-byte int, 20 bytes in all.
            int len = sizeof(int);  //实际选中对象id的个数
            tagOApiObjectOptHdr hdr = OApiNewOptHdr(len);
            int len_all = Marshal.SizeOf(hdr) + len;
            byte[] buf = new byte[len_all];
            IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(hdr));

            Marshal.StructureToPtr(hdr, p, true);
            Marshal.Copy(p, buf, 0, Marshal.SizeOf(hdr));
            Marshal.FreeHGlobal(p);

            byte[] data = BitConverter.GetBytes(iFlag);
            Array.Copy(data, 0, buf, len_all - len, len);

            IntPtr ptr = Marshal.AllocHGlobal(len_all);
            Marshal.Copy(buf, 0, ptr, len_all);
            int ret = SendIntptrMessageToOmap(OMAP_API_CMD_GET_SEL_LIST, ptr, len_all);
            Marshal.FreeHGlobal(ptr);
            return ret;

        }

        public int SrhOmapObject(byte[] strName, uint idParent, int iType)
        {
            // The name goes into a fixed 100-byte field, cut at 100 bytes and zero-padded, so a
            // name of exactly 100 bytes carries no terminator. A null name sends 100 zero bytes.
            byte[] buffer = new byte[100];
            if(strName != null) {
                Array.Copy(strName, buffer, Math.Min(strName.Length, 100));
            }
	        tagOApiObjectOptHdr hdr = OApiNewOptHdr(100);
            
            hdr.idParent = idParent;
	        // Narrowed to a byte, so only the low 8 bits of iType are sent.
	        hdr.iType = (byte)iType;
	        // 16-byte header plus the 100-byte name, 116 bytes.
	        int len = Marshal.SizeOf(hdr) + 100;

            byte[] buf = new byte[len];
            IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(hdr));
            Marshal.StructureToPtr(hdr, p, true);
            Marshal.Copy(p, buf, 0, Marshal.SizeOf(hdr));
            Marshal.FreeHGlobal(p);

            Array.Copy(buffer, 0, buf, len - 100, 100);

            IntPtr ptr = Marshal.AllocHGlobal(len);
            Marshal.Copy(buf, 0, ptr, len);
            int rep = SendIntptrMessageToOmap(OMAP_API_CMD_SRH_OBJ, ptr, len);
            Marshal.FreeHGlobal(ptr);
            return rep;

        }

        public int SetOmapButton(int iAdd, byte[] strTip)
        {
            tagOMapBtnInfo bi = new tagOMapBtnInfo();
	        int biLen = Marshal.SizeOf(bi);
	        tagOApiObjectOptHdr hdr = OApiNewOptHdr(biLen);
	        bi.iAdd = iAdd;
	        int len = Marshal.SizeOf(hdr) + biLen;
            byte[] buf = new byte[len];
            
            // strTip is cut at 256 bytes and zero-padded in a fresh array, so the caller's array
            // is not modified.
            if(strTip != null) {
                bi.strTip = new byte[256];
                Array.Copy(strTip, bi.strTip, Math.Min(strTip.Length, 256));
            }

            IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(hdr));
            Marshal.StructureToPtr(hdr, p, true);
            Marshal.Copy(p, buf, 0, Marshal.SizeOf(hdr));
            Marshal.FreeHGlobal(p);

            IntPtr bip = Marshal.AllocHGlobal(Marshal.SizeOf(bi));
            Marshal.StructureToPtr(bi, bip, true);
            Marshal.Copy(bip, buf, len - biLen, Marshal.SizeOf(bi));
            Marshal.FreeHGlobal(bip);

             //将buf的内容复制到指针固定的内存中
            IntPtr ptr = Marshal.AllocHGlobal(len);
            Marshal.Copy(buf, 0, ptr, len);
            // Below version 621, CmdCheck refuses this command and -3 comes back.
            int rep = SendIntptrMessageToOmap(OMAP_API_CMD_SET_BTN, ptr, len);
            Marshal.FreeHGlobal(ptr);

            return rep;
        }

        /// <summary>
        /// Reads the status from plResult, because the return value of SendMessageToOmap is 0 on
        /// success; the 64-bit reply is narrowed to int. If the window is missing or registration
        /// fails before any send, plResult stays 0.
        /// </summary>
        public int GetOmapStatusInfo()
        {
            Int64 ret = 0;
	        SendMessageToOmap(OMAP_API_CMD_GET_STATUS_INFO, null, 0, ref ret);
            return (int)ret;
        }

        /// <summary>
        /// Builds the 16-byte header plus the 85-byte tagOmapGetMap, 101 bytes, with bRealLl fixed
        /// at 2. The return is the send status, and below version 621 the command is refused with
        /// -3.
        /// </summary>
        public int GetOmapMapData(double x_lng1, double y_lat1, double x_lng2, double y_lat2, Int64 iMaxPixel, int iMaxLevel)
        {
	        tagOmapGetMap sh = new tagOmapGetMap();
	        int shLen = Marshal.SizeOf(sh);
	        tagOApiObjectOptHdr hdr = OApiNewOptHdr(shLen);
	        int len = Marshal.SizeOf(hdr) + shLen;

	        byte[] buf = new byte[len];
	
            sh.x_lng1 = x_lng1;
            sh.y_lat1 = y_lat1;
            sh.x_lng2 = x_lng2;
            sh.y_lat2 = y_lat2;
	        sh.y_lat2 = y_lat2;
	        sh.bRealLl = 2; //!< 2-火星
	        sh.iMaxPixel = iMaxPixel;
	        sh.iMaxLevel = iMaxLevel;
            
            IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(hdr));
            Marshal.StructureToPtr(hdr, p, true);
            Marshal.Copy(p, buf, 0, Marshal.SizeOf(hdr));
            Marshal.FreeHGlobal(p);

            IntPtr sp = Marshal.AllocHGlobal(Marshal.SizeOf(sh));
            Marshal.StructureToPtr(sh, sp, true);
            Marshal.Copy(sp, buf, len - shLen, Marshal.SizeOf(sh));
            Marshal.FreeHGlobal(sp);

            //将buf的内容复制到指针固定的内存中
            IntPtr ptr = Marshal.AllocHGlobal(len);
            Marshal.Copy(buf, 0, ptr, len);
            int ret = SendIntptrMessageToOmap(OMAP_API_CMD_GET_MAP_DATA, ptr, len);
            Marshal.FreeHGlobal(ptr);
            return ret;
        }

        public int SetSysCoorPoint(int iCoorType, OMapApiRealize.tagOApiRelatePointV1[] pPoint, int nPoint)
        {
            // A count of zero or less returns -1 before anything is sent.
            if (nPoint <= 0)
            {
		        return -1;
	        }
            // The payload opens with ten ints, 40 bytes. Only the first carries iCoorType; the
            // rest are 0.
            int[] sh = new int[10];
            sh[0] = iCoorType;
	        tagOApiRelatePointV1 rp = new tagOApiRelatePointV1();
	        int shLen = sh.Length * sizeof(int);
            // Each tagOApiRelatePointV1 is 80 bytes, so two points give extLen 40 + 160 = 200 and
            // a 216-byte message. pPoint must hold at least nPoint entries.
            int rpLen = Marshal.SizeOf(rp) * nPoint;
            int extLen = shLen + rpLen;

	        tagOApiObjectOptHdr hdr = OApiNewOptHdr(extLen);
	        int len = Marshal.SizeOf(hdr) + extLen;

	        byte[] buf = new byte[len];

            IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(hdr));
            Marshal.StructureToPtr(hdr, p, true);
            Marshal.Copy(p, buf, 0, Marshal.SizeOf(hdr));
            Marshal.FreeHGlobal(p);


            byte[] b = new byte[shLen];
            for (int i = 0; i < sh.Length; i++)
            {
                byte[] v = BitConverter.GetBytes(sh[i]);
                Array.Copy(v, 0, b, i * 4, 4);
            }

            Array.Copy(b, 0, buf, len - extLen, shLen);

            byte[] data = new byte[rpLen];
            for (int i = 0; i < nPoint; i++)
            {
                byte[] rop = new byte[Marshal.SizeOf(pPoint[i])];
                IntPtr ropp = Marshal.AllocHGlobal(Marshal.SizeOf(pPoint[i]));
                Marshal.StructureToPtr(pPoint[i], ropp, true);
                Marshal.Copy(ropp, rop, 0, Marshal.SizeOf(pPoint[i]));
                Marshal.FreeHGlobal(ropp);
                // rpLen / nPoint is the 80-byte point size, so point i lands at i * 80 within
                // data.
                Array.Copy(rop, 0, data, i * rpLen / nPoint, rpLen / nPoint);
            }

            Array.Copy(data, 0, buf, len - rpLen, rpLen);
	
	        //将buf的内容复制到指针固定的内存中
            IntPtr buffp = Marshal.AllocHGlobal(len);
            Marshal.Copy(buf, 0, buffp, len);
            int ret = SendIntptrMessageToOmap(OMAP_API_CMD_SET_SYS_COOR_POINT, buffp, len);
            Marshal.FreeHGlobal(buffp);
            return ret;

        }

        /// <summary>
        /// Command only, with no payload; the send status is discarded.
        /// </summary>
        public void GetSysCoorInfo()
        {
	        SendMessageToOmap(OMAP_API_CMD_GET_SYS_COOR_INFO, null, 0);
        }
    
        /// <summary>
        /// The factory values are also what the FromBuf decoders return when a size check fails, so
        /// the return alone does not tell a rejected payload from a default object.
        /// </summary>
        public tagOApiObjGroupV1 NewOmapGroup() 
        {
	        tagOApiObjGroupV1 g = new tagOApiObjGroupV1();
	        g.bAutoLoad = 1; // 开机自动加载
	        return g;
        }

        public tagOApiMapSignV1 NewOmapSign() 
        {
	        tagOApiMapSignV1 s = new tagOApiMapSignV1();
	        return s;
        }

        public tagOApiMapTrackV1 NewOmapTrack() 
        {
	        tagOApiMapTrackV1 s = new tagOApiMapTrackV1();
	        // Width 3 and alpha 50 set the drawing defaults. nMtp stays 0, so a track sent
	        // unchanged carries no points.
	        s.mtd.iLineWidth = 3;
	        s.mtd.iLineAlpha = 50;
            // The viewer takes 0xBBGGRR, so pure red is sent as 0x0000FF.
            s.mtd.dwLineClr = (uint)System.Drawing.ColorTranslator.ToWin32(System.Drawing.Color.FromArgb(255, 0, 0));
	        return s;
        }
                
        public tagOApiMapShapeV1 NewOmapShape() 
        {
	        tagOApiMapShapeV1 s = new tagOApiMapShapeV1();
            // Alpha 50 for both line and area and width 1. nMtp stays 0, so an unchanged shape
            // carries no points.
            s.iLineAlpha = 50;
            s.iAreaAlpha = 50;
            s.iLineWidth = 1;
            // Pure blue sent this way is 0xFF0000.
            s.dwLineClr = (uint)System.Drawing.ColorTranslator.ToWin32(System.Drawing.Color.FromArgb(0, 0, 255));
            s.dwAreaClr = (uint)System.Drawing.ColorTranslator.ToWin32(System.Drawing.Color.FromArgb(0, 0, 255));
	        return s;
        }
                
        public tagOApiMapDirectionsV1 NewOmapDir() 
        {
	        tagOApiMapDirectionsV1 d = new tagOApiMapDirectionsV1();
            // ToWin32 yields the 0xBBGGRR order, so red is sent as 0x0000FF.
            d.dwLineClr = (uint)System.Drawing.ColorTranslator.ToWin32(System.Drawing.Color.FromArgb(255, 0, 0));
            d.iLineAlpha = 60;
            d.iLineWidth = 7;
	        return d;
        }

        /// <summary>
        /// Copies the first Marshal.SizeOf(type) bytes of bytes into a temporary unmanaged block
        /// and marshals them back into a boxed struct; bytes must be at least that long. The
        /// finally block frees the block even when Copy or PtrToStructure throws.
        /// </summary>
        public static object BytesToStruct(byte[] bytes, Type type)
        {
            int size = Marshal.SizeOf(type);
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.Copy(bytes, 0, buffer, size);
                return Marshal.PtrToStructure(buffer, type);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// The nMtp points of a track or shape, back to back from byte at of pBuf.
        /// </summary>
        private static tagOApiMapTrackPointV1[] GetOmapTrackPointsFromBuf(byte[] pBuf, int at, int nMtp)
        {
            // Point i is read from at + i * 44, where 44 is the packed point size. The callers'
            // exact-length check ensures all nMtp points lie inside pBuf.
            int rdTpLen = Marshal.SizeOf(typeof(tagOApiMapTrackPointV1));
            byte[] pd1 = new byte[rdTpLen];
            tagOApiMapTrackPointV1[] pMtp = new tagOApiMapTrackPointV1[nMtp];
            for (int i = 0; i < nMtp; i++)
            {
                Array.Copy(pBuf, at + i * rdTpLen, pd1, 0, rdTpLen);
                pMtp[i] = (tagOApiMapTrackPointV1)BytesToStruct(pd1, typeof(tagOApiMapTrackPointV1));
            }
            return pMtp;
        }

        public tagOApiObjGroupV1 GetOmapGroupFromBuf(byte[] pBuf, int nBuf)
        {
            tagOApiObjGroupV1 t = NewOmapGroup();
            int len = Marshal.SizeOf(t);
	        // pBuf starts with the 16-byte header and nBuf is the payload length after it, which
	        // must equal the 174-byte group size. Any other length returns the default group with
	        // bAutoLoad 1.
	        if (nBuf != len)
	        {
                return t;
	        }

            byte[] pd = new byte[len];
            Array.Copy(pBuf, 16, pd, 0, len);
            t = (tagOApiObjGroupV1)BytesToStruct(pd, typeof(tagOApiObjGroupV1));
	        return t;
        }

        /// <summary>
        /// Layout after the 16-byte header: the sign record, a 4-byte comment length, then the
        /// comment bytes. nBuf counts from the end of the header.
        /// </summary>
        public tagOApiMapSignV1 GetOmapSignFromBuf(byte[] pBuf, int nBuf)
        {
            tagOApiMapSignV1 g = NewOmapSign();
            int len1 = Marshal.SizeOf(g);
	        // The first check only makes sure the length field is present. The second requires
	        // nBuf to end exactly at the comment; otherwise the default sign comes back.
	        if (nBuf < len1 + 4)
	        {
		        return g;
	        }

	        int comLen = 0;
            byte[] pd = new byte[4];
            Array.Copy(pBuf, len1 + 16, pd, 0, 4);
            comLen = BitConverter.ToInt32(pd, 0);

	        if (nBuf != len1 + 4 + comLen)
	        {
                return g;
	        }

            byte[] pd1 = new byte[len1];
            Array.Copy(pBuf, 16, pd1, 0, len1);
            g = (tagOApiMapSignV1)BytesToStruct(pd1, typeof(tagOApiMapSignV1));
	        // The full comment from the trailer replaces the 8 inline bytes. A length of 0 leaves
	        // pstrComment null.
	        if(comLen > 0) {
                byte[] com = new byte[comLen];
                Array.Copy(pBuf, len1 + 20, com, 0, comLen);
		        g.pstrComment = com;
	        } else {
	            g.pstrComment = null;
	        }

            return g;
        }

        /// <summary>
        /// Reads the comment length at record size + 16 and derives llLen, the offset of the points
        /// counted from the end of the header. An nBuf below llLen returns the default track with
        /// pMtp null.
        /// </summary>
        public tagOApiMapTrackV1 GetOmapTrackFromBuf(byte[] pBuf, int nBuf, out tagOApiMapTrackPointV1[] pMtp)
        {
            tagOApiMapTrackV1 g = NewOmapTrack();
            pMtp = null;
        	int len = Marshal.SizeOf(g);
	        int comLen = 0;
            byte[] cl = new byte[4];
            Array.Copy(pBuf, len + 16, cl, 0, 4);
            comLen = BitConverter.ToInt32(cl, 0);

	        // llLen covers the record, the length field and the comment, rounded by
	        // OMAP_ALIGN_8_BYTE. This matches the padding SetOmapObject inserts before the points.
	        int llLen = len + 4 + comLen;
	        llLen = OMAP_ALIGN_8_BYTE(llLen);

            tagOApiMapTrackPointV1 tp = new tagOApiMapTrackPointV1();

	        if (nBuf < llLen)
	        {
		        return g;
	        }

            byte[] pd = new byte[len];
            Array.Copy(pBuf, 16, pd, 0, len);
            g = (tagOApiMapTrackV1)BytesToStruct(pd, typeof(tagOApiMapTrackV1));

	        if(comLen > 0) {
                byte[] com = new byte[comLen];
                Array.Copy(pBuf, len + 20, com, 0, comLen);
                g.pstrComment = com;
	        } else g.pstrComment = null;

	        int rdTpLen = Marshal.SizeOf(tp);

	        // Points are decoded into pMtp only when the payload ends exactly after nMtp points.
	        // Otherwise the track comes back without point data and pMtp is null.
	        if(nBuf != (llLen + g.nMtp * rdTpLen))
		        return g;

            // Points start at llLen + 16 in pBuf because llLen counts from the end of the header.
            pMtp = GetOmapTrackPointsFromBuf(pBuf, llLen + 16, g.nMtp);

	        return g;
        }

        /// <summary>
        /// Same layout and checks as GetOmapTrackFromBuf, with the shape record in place of the
        /// track record and its own default from NewOmapShape.
        /// </summary>
        public tagOApiMapShapeV1 GetOmapShapeFromBuf(byte[] pBuf, int nBuf, out tagOApiMapTrackPointV1[] pMtp)
        {
            tagOApiMapShapeV1 g = NewOmapShape();
            pMtp = null;
	        int len = Marshal.SizeOf(g);
	        if (nBuf < len + 4)
	        {
		        return g;
	        }
            int comLen = 0;
            byte[] p = new byte[4];
            Array.Copy(pBuf, len + 16, p, 0, 4);
	        comLen = BitConverter.ToInt32(p, 0);

            int llLen = len + 4 + comLen;
	        llLen = OMAP_ALIGN_8_BYTE(llLen);
            tagOApiMapTrackPointV1 tp = new tagOApiMapTrackPointV1();
	        if (nBuf < llLen)
	        {
		        return g;
	        }

            byte[] pd = new byte[len];
            Array.Copy(pBuf, 16, pd, 0, len);
            g = (tagOApiMapShapeV1)BytesToStruct(pd, typeof(tagOApiMapShapeV1));

	        if(comLen > 0) {
                byte[] com = new byte[comLen];
                Array.Copy(pBuf, len + 20, com, 0, comLen);
                g.pstrComment = com;
	        } else g.pstrComment = null;

	        int rdTpLen = Marshal.SizeOf(tp);

	        if(nBuf != (llLen+g.nMtp*rdTpLen))
		        return g;

            pMtp = GetOmapTrackPointsFromBuf(pBuf, llLen + 16, g.nMtp);

	        return g;
        }

        /// <summary>
        /// Checks that the comment and its aligned end fit in nBuf, then decodes only the
        /// directions record and its comment. The units and bend points after llUnitLen are left in
        /// pBuf.
        /// </summary>
        public tagOApiMapDirectionsV1 GetOmapDirFromBuf(byte[] pBuf, int nBuf)
        {
            tagOApiMapDirectionsV1 g = NewOmapDir();
	        int len = Marshal.SizeOf(g);
	        if (nBuf < len + 4)
	        {
		        return g;
	        }
	        int comLen = 0;
            byte[] p = new byte[4];
            Array.Copy(pBuf, len + 16, p, 0, 4);
	        comLen = BitConverter.ToInt32(p, 0);
	        int llUnitLen = len + 4 + comLen;
	        llUnitLen = OMAP_ALIGN_8_BYTE(llUnitLen);
	        if (nBuf < llUnitLen)
	        {
		        return g;
	        }

            byte[] pd = new byte[len];
            Array.Copy(pBuf, 16, pd, 0, len);
            g = (tagOApiMapDirectionsV1)BytesToStruct(pd, typeof(tagOApiMapDirectionsV1));
	
	        if(comLen > 0) {
                byte[] com = new byte[comLen];
                Array.Copy(pBuf, len + 20, com, 0, comLen);
		        g.pstrComment = com;
	        } else g.pstrComment = null;

	        return g;
        }
        #endregion 成员函数        

        #region 发送消息对象
        /// <summary>
        /// Object type 30 marks a group, and iPosition travels in hdr.ret. The message is the
        /// 16-byte header plus the 174-byte group, 190 bytes.
        /// </summary>
        public int SetOmapObject(UInt32 idObj, tagOApiObjGroupV1 pGroup, UInt32 idParent, int iPosition)
        {
	        if(idObj == 0 && idParent == 0) {
		        idParent = 1; // 可选参数
	        }

            tagOApiObjectOptHdr hdr = OApiNewOptHdr(0);
            
	        hdr.idObj = idObj;
	        hdr.idParent = idParent;
	        hdr.iType = 30;
	        hdr.iVersion = 101;
            hdr.ret = iPosition;
            int len = Marshal.SizeOf(hdr) + Marshal.SizeOf(pGroup);
            byte[] buf = new byte[len]; 

            IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(hdr));
            Marshal.StructureToPtr(hdr, p, true);
            Marshal.Copy(p, buf, 0, Marshal.SizeOf(hdr));
            Marshal.FreeHGlobal(p);

            IntPtr p1 = Marshal.AllocHGlobal(Marshal.SizeOf(pGroup));
            Marshal.StructureToPtr(pGroup, p1, true);
            Marshal.Copy(p1, buf, Marshal.SizeOf(hdr), Marshal.SizeOf(pGroup));
            Marshal.FreeHGlobal(p1);

            //将buf的内容复制到指针固定的内存中
            IntPtr ptr = Marshal.AllocHGlobal(len);
            Marshal.Copy(buf, 0, ptr, len);
            int ret = SendIntptrMessageToOmap(OMAP_API_CMD_SET_OBJ, ptr, len);
            Marshal.FreeHGlobal(ptr);

	        return ret;
        }

        /// <summary>
        /// Type 7. Message order: header, sign record, comLen as a 4-byte int, then the comment
        /// bytes, so the length field sits at allLen - comLen - 4. A null comment sends length 0
        /// and no bytes.
        /// </summary>
        public int SetOmapObject(uint idObj, tagOApiMapSignV1 pSign, uint idParent, int iPosition)
        {
	        if(idObj == 0 && idParent == 0) {
		        idParent = 1; // 可选参数
	        }

	        int len = Marshal.SizeOf(pSign);
	        int comLen = 0;
	        if(pSign.pstrComment != null) {
		        comLen = pSign.pstrComment.Length;
	        }
	        len += comLen + 4;

	        tagOApiObjectOptHdr hdr = OApiNewOptHdr(len);
            int allLen = Marshal.SizeOf(hdr) + len;
	        hdr.idObj = idObj;
	        hdr.idParent = idParent;
	        hdr.iType = 7;
	        hdr.iVersion = 101;
            hdr.ret = iPosition;

            byte[] buf = new byte[allLen]; 
            byte[] data = BitConverter.GetBytes(comLen);

            IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(hdr));
            Marshal.StructureToPtr(hdr, p, true);
            Marshal.Copy(p, buf, 0, Marshal.SizeOf(hdr));
            Marshal.FreeHGlobal(p);

            IntPtr p1 = Marshal.AllocHGlobal(Marshal.SizeOf(pSign));
            Marshal.StructureToPtr(pSign, p1, true);
            Marshal.Copy(p1, buf, Marshal.SizeOf(hdr), Marshal.SizeOf(pSign));
            Marshal.FreeHGlobal(p1);
	        
            Array.Copy(data, 0, buf, allLen - comLen - 4, 4);
	        if(comLen > 0) Array.Copy(pSign.pstrComment, 0, buf, allLen - comLen, comLen);
            //将buf的内容复制到指针固定的内存中
            IntPtr ptr = Marshal.AllocHGlobal(allLen);
            Marshal.Copy(buf, 0, ptr, allLen);
            int ret = SendIntptrMessageToOmap(OMAP_API_CMD_SET_OBJ, ptr, allLen);
            Marshal.FreeHGlobal(ptr);
            return ret;
        }

        /// <summary>
        /// Type 8. Message order: header, track record, 4-byte comment length, comment, llAdd
        /// padding bytes up to the aligned llLen, then nMtp points of 44 bytes. The offsets below
        /// count back from allsize through those pieces.
        /// </summary>
        public int SetOmapObject(uint idObj, tagOApiMapTrackV1 pTrack, uint idParent, int iPosition, tagOApiMapTrackPointV1[] pMtp = null)
        {
	        if(idObj == 0 && idParent == 0) {
		        idParent = 1; // 可选参数
	        }

	        int len = Marshal.SizeOf(pTrack);
            tagOApiMapTrackPointV1 tp = new tagOApiMapTrackPointV1();
	        tagOApiObjectOptHdr org_hdr = OApiNewOptHdr(0);
	        int comLen = 0;
	        if(pTrack.pstrComment != null) {
                comLen = pTrack.pstrComment.Length;
	        }
	        len = len + comLen + 4;
	        // llAdd is the gap between the unaligned length and llLen. GetOmapTrackFromBuf uses
	        // the same aligned offset to find the points.
	        int llLen = OMAP_ALIGN_8_BYTE(len); // 8 BYTE 对齐
	        int llAdd = llLen - len;
            int allsize = Marshal.SizeOf(org_hdr) + llLen + pTrack.nMtp * Marshal.SizeOf(tp);

            // Built with new rather than OApiNewOptHdr, so iVersion is set explicitly below.
            // org_hdr above only supplies the header size.
            tagOApiObjectOptHdr hdr = new tagOApiObjectOptHdr();
	        hdr.idObj = idObj;
	        hdr.idParent = idParent;
	        hdr.iType = 8;
	        hdr.iVersion = 101;
            hdr.ret = iPosition;

            byte[] buf = new byte[allsize];
	
            byte[] data = BitConverter.GetBytes(comLen);

            IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(hdr));
            Marshal.StructureToPtr(hdr, p, true);
            Marshal.Copy(p, buf, 0, Marshal.SizeOf(hdr));
            Marshal.FreeHGlobal(p);

            IntPtr p1 = Marshal.AllocHGlobal(Marshal.SizeOf(pTrack));
            Marshal.StructureToPtr(pTrack, p1, true);
            Marshal.Copy(p1, buf, Marshal.SizeOf(hdr), Marshal.SizeOf(pTrack));
            Marshal.FreeHGlobal(p1);

            Array.Copy(data, 0, buf, allsize - pTrack.nMtp * Marshal.SizeOf(tp) - comLen - 4 - llAdd, 4);
	        if(comLen > 0) Array.Copy(pTrack.pstrComment, 0, buf, allsize - pTrack.nMtp * Marshal.SizeOf(tp) - comLen - llAdd, comLen);

            tagOApiMapTrackV2 pTrkUpload = new tagOApiMapTrackV2();

            // The caller's nMtp points; without them, nMtp zero points.
            pTrkUpload.pMtp = pMtp ?? new tagOApiMapTrackPointV1[pTrack.nMtp];

            byte[] rt = new byte[Marshal.SizeOf(tp) * pTrack.nMtp];
            // A supplied pMtp must hold at least nMtp points. Each point is marshaled on its own
            // and placed at i * 44 in rt.
            for (int i = 0; i < pTrack.nMtp; i++)
            {
                IntPtr rtz = Marshal.AllocHGlobal(Marshal.SizeOf(tp));
                Marshal.StructureToPtr(pTrkUpload.pMtp[i], rtz, true);
                byte[] buf1 = new byte[Marshal.SizeOf(tp)];
                Marshal.Copy(rtz, buf1, 0, Marshal.SizeOf(tp));
                Array.Copy(buf1, 0, rt, i * Marshal.SizeOf(tp), Marshal.SizeOf(tp));
                Marshal.FreeHGlobal(rtz);
            }
            Array.Copy(rt, 0, buf, allsize - pTrack.nMtp * Marshal.SizeOf(tp), pTrack.nMtp * Marshal.SizeOf(tp));

            IntPtr retu = Marshal.AllocHGlobal(allsize);
            Marshal.Copy(buf, 0, retu, allsize);
            int ret = SendIntptrMessageToOmap(OMAP_API_CMD_SET_OBJ, retu, allsize);
            Marshal.FreeHGlobal(retu);
            return ret;
        }

        /// <summary>
        /// Type 13, with the same layout and padding rules as the track overload.
        /// </summary>
        public int SetOmapObject(uint idObj, tagOApiMapShapeV1 pShape, uint idParent, int iPosition, tagOApiMapTrackPointV1[] pMtp = null)
        {
	        if(idObj == 0 && idParent == 0) {
		        idParent = 1; // 可选参数
	        }

	        int len = Marshal.SizeOf(pShape);
	        tagOApiObjectOptHdr org_hdr = OApiNewOptHdr(0);
            tagOApiMapTrackPointV1 tp = new tagOApiMapTrackPointV1();
           
	        int comLen = 0;
	        if(pShape.pstrComment != null) {
		        comLen = pShape.pstrComment.Length;
	        }
	        len = len + comLen + 4;
	        int llLen = OMAP_ALIGN_8_BYTE(len); // 8 BYTE 对齐
	        int llAdd = llLen - len;
            int allsize = Marshal.SizeOf(org_hdr) + llLen + pShape.nMtp * Marshal.SizeOf(tp);
            byte[] buf = new byte[allsize];
            tagOApiObjectOptHdr hdr = new tagOApiObjectOptHdr();

	        hdr.idObj = idObj;
	        hdr.idParent = idParent;
	        hdr.iType = 13;
	        hdr.iVersion = 101;
            hdr.ret = iPosition;

            byte[] data = BitConverter.GetBytes(comLen);

            IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(hdr));
            Marshal.StructureToPtr(hdr, p, true);
            Marshal.Copy(p, buf, 0, Marshal.SizeOf(hdr));
            Marshal.FreeHGlobal(p);

            IntPtr p1 = Marshal.AllocHGlobal(Marshal.SizeOf(pShape));
            Marshal.StructureToPtr(pShape, p1, true);
            Marshal.Copy(p1, buf, Marshal.SizeOf(hdr), Marshal.SizeOf(pShape));
            Marshal.FreeHGlobal(p1);

            Array.Copy(data, 0, buf, allsize - pShape.nMtp * Marshal.SizeOf(tp) - comLen - 4 - llAdd, 4);
	        if(comLen > 0) Array.Copy(pShape.pstrComment, 0, buf, allsize - pShape.nMtp * Marshal.SizeOf(tp) - comLen - llAdd, comLen);

            tagOApiMapShapeV2 pTrkUpload = new tagOApiMapShapeV2();
            pTrkUpload.pMtp = pMtp ?? new tagOApiMapTrackPointV1[pShape.nMtp];

            byte[] rt = new byte[Marshal.SizeOf(tp) * pShape.nMtp];
            for (int i = 0; i < pShape.nMtp; i++)
            {

                IntPtr rtz = Marshal.AllocHGlobal(Marshal.SizeOf(tp));
                Marshal.StructureToPtr(pTrkUpload.pMtp[i], rtz, true);
                byte[] buf1 = new byte[Marshal.SizeOf(tp)];
                Marshal.Copy(rtz, buf1, 0, Marshal.SizeOf(tp));
                Array.Copy(buf1, 0, rt, i * Marshal.SizeOf(tp), Marshal.SizeOf(tp));
                Marshal.FreeHGlobal(rtz);
            }

            Array.Copy(rt, 0, buf, allsize - pShape.nMtp * Marshal.SizeOf(tp), pShape.nMtp * Marshal.SizeOf(tp));

            IntPtr retu = Marshal.AllocHGlobal(allsize);
            Marshal.Copy(buf, 0, retu, allsize);
            int ret = SendIntptrMessageToOmap(OMAP_API_CMD_SET_OBJ, retu, allsize);
            Marshal.FreeHGlobal(retu);
            return ret;
        }

        /// <summary>
        /// Type 11. Message order: header, directions record, comment length, comment, padding to
        /// llLen, nUnit unit records, then totalLL bend points of 16 bytes. With no pUnit the units
        /// are zeroed, so totalLL is 0 and llList is not read.
        /// </summary>
        public int SetOmapObject(UInt32 idObj, tagOApiMapDirectionsV1 pDir, UInt32 idParent, int iPosition, tagOApiMapDirectionsUnitV1[] pUnit = null, tagOApiLatLngV1[] llList = null)
        {
	        if(idObj == 0 && idParent == 0) {
		        idParent = 1; // 可选参数
	        }
	        int len = Marshal.SizeOf(pDir);
            int comLen = 0;

	        tagOApiObjectOptHdr hdr = OApiNewOptHdr(0);
	        hdr.idObj = idObj;
	        hdr.idParent = idParent;
	        hdr.iType = 11;
	        hdr.iVersion = 101;
            hdr.ret = iPosition;

            tagOApiLatLngV1 dp = new tagOApiLatLngV1();
            tagOApiMapDirectionsUnitV1 pd = new tagOApiMapDirectionsUnitV1();
            tagOApiMapDirectionsV2 dirs = new tagOApiMapDirectionsV2();
            tagOApiMapDirectionsUnitV2 up = new tagOApiMapDirectionsUnitV2();
            // The caller's units, and all their bend points back to back; start and end stay the caller's.
            dirs.pUnit = pUnit ?? new tagOApiMapDirectionsUnitV1[pDir.nUnit];
            up.llList = llList;

	        if(pDir.pstrComment != null) {
		        comLen = pDir.pstrComment.Length;
	        }

            int llLen = len + comLen + 4;
            llLen = OMAP_ALIGN_8_BYTE(llLen);
            // orgLen is the padding between the end of the comment and the aligned llLen.
            int orgLen = llLen - len - comLen - 4;

	        // totalLL sums nLl over every unit: units with 3 and 4 bend points give 7, and 7 * 16
	        // = 112 bytes end the message. llList must hold that many entries.
	        int totalLL = 0;
            for (int i = 0; i < pDir.nUnit; i++)
            {
                totalLL += dirs.pUnit[i].nLl;
            }

            int allsize = Marshal.SizeOf(hdr) + llLen + pDir.nUnit * Marshal.SizeOf(pd) + totalLL * Marshal.SizeOf(dp);
            byte[] data = BitConverter.GetBytes(comLen);
            byte[] buf = new byte[allsize];

            IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(hdr));
            Marshal.StructureToPtr(hdr, p, true);
            Marshal.Copy(p, buf, 0, Marshal.SizeOf(hdr));
            Marshal.FreeHGlobal(p);

            IntPtr p1 = Marshal.AllocHGlobal(Marshal.SizeOf(pDir));
            Marshal.StructureToPtr(pDir, p1, true);
            Marshal.Copy(p1, buf, Marshal.SizeOf(hdr), Marshal.SizeOf(pDir));
            Marshal.FreeHGlobal(p1);

            Array.Copy(data, 0, buf, allsize - pDir.nUnit * Marshal.SizeOf(pd) - totalLL * Marshal.SizeOf(dp) - comLen - 4 - orgLen, 4);
	        if(pDir.pstrComment != null) Array.Copy(pDir.pstrComment, 0, buf, allsize - comLen - pDir.nUnit * Marshal.SizeOf(pd) - totalLL * Marshal.SizeOf(dp) - orgLen, comLen);

		    byte[] rt = new byte[Marshal.SizeOf(pd) * pDir.nUnit];
            for (int i = 0; i < pDir.nUnit; i++)
            {
                IntPtr rtz = Marshal.AllocHGlobal(Marshal.SizeOf(pd));
                Marshal.StructureToPtr(dirs.pUnit[i], rtz, true);
                byte[] buf1 = new byte[Marshal.SizeOf(pd)];
                Marshal.Copy(rtz, buf1, 0, Marshal.SizeOf(pd));
                Array.Copy(buf1, 0, rt, i * Marshal.SizeOf(pd), Marshal.SizeOf(pd));
                Marshal.FreeHGlobal(rtz);
            }

            Array.Copy(rt, 0, buf, allsize - pDir.nUnit * Marshal.SizeOf(pd) - totalLL * Marshal.SizeOf(dp), pDir.nUnit * Marshal.SizeOf(pd));

            byte[] bu = new byte[Marshal.SizeOf(dp) * totalLL];

            // Bend points are written in llList order, back to back, with no separator between
            // units.
            for(int i=0; i<totalLL; i++) {
                IntPtr rtz = Marshal.AllocHGlobal(Marshal.SizeOf(dp));
                Marshal.StructureToPtr(up.llList[i], rtz, true);
                byte[] buf1 = new byte[Marshal.SizeOf(dp)];
                Marshal.Copy(rtz, buf1, 0, Marshal.SizeOf(dp));
                Array.Copy(buf1, 0, bu, i * Marshal.SizeOf(dp), Marshal.SizeOf(dp));
                Marshal.FreeHGlobal(rtz);
            }
            Array.Copy(bu, 0, buf, allsize - totalLL * Marshal.SizeOf(dp), totalLL * Marshal.SizeOf(dp));

            IntPtr retu = Marshal.AllocHGlobal(allsize);
            Marshal.Copy(buf, 0, retu, allsize);
            int ret = SendIntptrMessageToOmap(OMAP_API_CMD_SET_OBJ, retu, allsize);
            Marshal.FreeHGlobal(retu);

            return ret;
        }

        /// <summary>
        /// Casts the boxed pObj to the record type that matches iObjType, so a mismatched object
        /// throws InvalidCastException. Tracks, shapes and directions go out without point or unit
        /// arrays, so their nMtp or nUnit entries are zeroed. Any other type returns 0 with nothing
        /// sent.
        /// </summary>
        public int SetOmapObject(uint idObj, int iObjType, object pObj, uint idParent, int iPosition)
        {
	        if(iObjType == 30) 
		        return SetOmapObject( idObj, (tagOApiObjGroupV1)pObj, idParent, iPosition);
	        if(iObjType == 7) 
		        return SetOmapObject( idObj, (tagOApiMapSignV1)pObj, idParent, iPosition);
	        if(iObjType == 8) 
		        return SetOmapObject( idObj, (tagOApiMapTrackV1)pObj, idParent, iPosition);
	        if(iObjType == 13) 
		        return SetOmapObject( idObj, (tagOApiMapShapeV1)pObj, idParent, iPosition);
	        if(iObjType == 11) 
		        return SetOmapObject( idObj, (tagOApiMapDirectionsV1)pObj, idParent, iPosition);
            return 0;

        }

        /// <summary>
        /// Sends size photo records as one payload of nData bytes, each record taking nData / size
        /// bytes: three 36-byte records need nData 108. pData must hold size entries, and size must
        /// be positive when pData is given.
        /// </summary>
        public int SendMessagesToOmap(int iCmdId, tagOPhotoMapPic[] pData, int nData, int size)
        {
	
	        IntPtr hwndTaget;
            hwndTaget = FindWindow("omapWin", null);
            if(hwndTaget == IntPtr.Zero) 
            {
                M_iAppID = 0;
                M_iOmapVer = 0;
                return -1;
            }

	        if(M_iAppID == 0) RegisterToOmap();
	        if(M_iAppID == 0) return -2;

	        if(!CmdCheck(iCmdId)) return -3;

	        COPYDATASTRUCT data = new COPYDATASTRUCT();
	        if(pData != null)
	        {
                int len = nData / size;
                byte[] buf = new byte[nData];

                for (int i = 0; i < size; i++)
                {
                    // Each scratch block is nData / size bytes, which must be at least the 36
                    // bytes StructureToPtr writes for a record.
                    IntPtr p = Marshal.AllocHGlobal(len);
                    Marshal.StructureToPtr(pData[i], p, true);

                    byte[] buf1 = new byte[len];
                    Marshal.Copy(p, buf1, 0, len);
                    Array.Copy(buf1, 0, buf, i * len, len);
                    Marshal.FreeHGlobal(p);
                }

                // The payload lives in unmanaged memory rather than a pinned array, and it is
                // freed after the last send on every path that gets this far.
                data.lpData = Marshal.AllocHGlobal(nData);
                Marshal.Copy(buf, 0, data.lpData, nData);
	        }
	        else
		        data.lpData = IntPtr.Zero;
	        data.dwData = (IntPtr)((M_iAppID << 16) | iCmdId);
            data.cbData = nData;
	        int ret = SendMessage(hwndTaget, OMapApiRealize.WM_COPYDATA, OMapApiRealize.OMAP_WIN_API_FLAG, ref data);

	        int needreg = 0;
	        if(IS_OMAP_API_INTERRUPT_ERR(ret))
	        {
		        needreg = ret;
		        ret = 0;
	        }

	        // Same single re-register and resend as SendMessageToOmap.
	        if (ret < 0) // 注册应用后再做
	        {
		        M_iAppID = 0;
		        M_iOmapVer = 0;
		        RegisterToOmap();
		        data.dwData = (IntPtr)((M_iAppID << 16) | iCmdId);
		        if(M_iAppID == 0) ret = -2;
		        else if(!CmdCheck(iCmdId)) ret = -3;
		        else ret = SendMessage(hwndTaget, WM_COPYDATA, OMAP_WIN_API_FLAG, ref data);
		        if(ret < 0) needreg = ret;
	        }
	        Marshal.FreeHGlobal(data.lpData);
	        return needreg;
        
        }

        /// <summary>
        /// Sends the nData bytes at pData as they are. The block stays owned by the caller, who
        /// frees it after this returns; that works because SendMessage waits for the viewer to
        /// handle the message.
        /// </summary>
        public int SendIntptrMessageToOmap(int iCmdId, IntPtr pData, int nData)
        {
            IntPtr hwndTaget;
            hwndTaget = FindWindow("omapWin", null);
            if(hwndTaget == IntPtr.Zero) 
            {
                M_iAppID = 0;
                M_iOmapVer = 0;
                return -1;
            }

	        if(M_iAppID == 0) RegisterToOmap();
	        if(M_iAppID == 0) return -2;

	        if(!CmdCheck(iCmdId)) return -3;

	        COPYDATASTRUCT data = new COPYDATASTRUCT();
		        data.lpData = pData;
	        data.dwData = (IntPtr)((M_iAppID << 16) | iCmdId);
            data.cbData = nData;
	        int ret = SendMessage(hwndTaget, OMapApiRealize.WM_COPYDATA, OMapApiRealize.OMAP_WIN_API_FLAG, ref data);

	        int needreg = 0;
	        // Here -5 and -6 are returned to the caller as-is and are not treated as a need to
	        // re-register. Any other negative reply triggers one re-register and resend, whose
	        // negative reply is returned as it comes.
	        if(IS_OMAP_API_INTERRUPT_ERR(ret))
	        {
		        needreg = ret;
		        ret = 0;
	        }

	        if (ret < 0) // 注册应用后再做
	        {
		        M_iAppID = 0;
		        M_iOmapVer = 0;
		        RegisterToOmap();
		        data.dwData = (IntPtr)((M_iAppID << 16) | iCmdId);
		        // On the resend path, a failed registration returns -2 and a version refusal
		        // returns -3 directly.
		        if(M_iAppID == 0) return -2;
		        if(!CmdCheck(iCmdId)) return -3;
		        ret = SendMessage(hwndTaget, WM_COPYDATA, OMAP_WIN_API_FLAG, ref data);
		        if(ret < 0) needreg = ret;
	        }
	        return needreg;
        }
        #endregion 发送消息        
    }
}
