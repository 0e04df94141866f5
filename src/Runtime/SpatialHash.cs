/*
 * Indexes integer node ids by the cubic grid cells that their axis-aligned bounds overlap, so a
 * bounds query visits only the cells it covers. nodeRanges remembers the cell range each node was
 * added with, and AddOrUpdate and Remove use it to undo exactly the entries made earlier. Member
 * lists are rented from, and returned to, a bounded pool, with counters for allocations and
 * discards.
 */
using System;
using System.Collections; using System.Collections.Generic; using UnityEngine;
namespace TelmeVia.Runtime { internal sealed class SpatialHash { private struct CellKey:IEquatable<CellKey> { internal readonly int X,Y,Z; internal CellKey(int x,int y,int z) { X=x;Y=y;Z=z; } public bool Equals(CellKey other) { return X==other.X&&Y==other.Y&&Z==other.Z; } public override bool Equals(object obj) { return obj is CellKey&&Equals((CellKey)obj); } public override int GetHashCode() { int result=X; result=(result*397)^Y; result=(result*397)^Z; return result; } }
 /// <summary>
 /// An inclusive cell range; its equality lets AddOrUpdate skip a node whose new bounds still cover
 /// the same cells.
 /// </summary>
 private struct CellRange:IEquatable<CellRange> { internal readonly int MinX,MinY,MinZ,MaxX,MaxY,MaxZ; internal CellRange(int minX,int minY,int minZ,int maxX,int maxY,int maxZ) { MinX=minX;MinY=minY;MinZ=minZ;MaxX=maxX;MaxY=maxY;MaxZ=maxZ; } public bool Equals(CellRange other) { return MinX==other.MinX&&MinY==other.MinY&&MinZ==other.MinZ&&MaxX==other.MaxX&&MaxY==other.MaxY&&MaxZ==other.MaxZ; } }
        private readonly Dictionary<CellKey,List<int>> cells=new Dictionary<CellKey,List<int>>(); private readonly Dictionary<int,CellRange> nodeRanges=new Dictionary<int,CellRange>(); private readonly Stack<List<int>> listPool=new Stack<List<int>>(); private float cellSize; private int maximumPooledLists=2048; private long allocatedLists; private long discardedLists;
 /// <summary>
 /// Cell sizes below 0.5 are raised to 0.5, here and in SetCellSize.
 /// </summary>
 internal SpatialHash(float initialCellSize) { cellSize=Math.Max(0.5f,initialCellSize); }
 internal int CellCount { get { return cells.Count; } }
 internal int NodeCount { get { return nodeRanges.Count; } }
 internal int PooledListCount { get { return listPool.Count; } }
 internal long AllocatedListCount { get { return allocatedLists; } }
 internal long DiscardedListCount { get { return discardedLists; } }
 /// <summary>
 /// A rough figure built from fixed per-item costs: 32 bytes plus 4 per capacity slot for each
 /// member list, 40 per entry in each dictionary and 8 per pooled list; one cell holding a
 /// capacity-4 list and one node gives 48 + 40 + 40 = 128.
 /// </summary>
 internal long EstimateManagedBytes() { long estimate=0L; foreach(KeyValuePair<CellKey,List<int>> entry in cells) { List<int> members=entry.Value; estimate+=32L+members.Capacity*4L; } estimate+=cells.Count*40L; estimate+=nodeRanges.Count*40L; estimate+=listPool.Count*8L; return estimate; }
 internal void SetCellSize(float value) { cellSize=Math.Max(0.5f,value); }
 internal void SetPoolLimit(int value) { maximumPooledLists=Math.Max(0,value); TrimPool(maximumPooledLists); }
 /// <summary>
 /// The target is clamped into 0 to the pool limit, so a larger target never grows the pool; each
 /// popped list is counted as discarded.
 /// </summary>
 internal void TrimPool(int targetCount) { int bounded=Math.Max(0,Math.Min(targetCount,maximumPooledLists)); while(listPool.Count>bounded) { listPool.Pop(); ++discardedLists; } }
 /// <summary>
 /// Lists go back through ReturnList, so any beyond the pool limit are counted as discarded rather
 /// than kept.
 /// </summary>
 internal void Clear() { foreach(KeyValuePair<CellKey,List<int>> pair in cells) ReturnList(pair.Value); cells.Clear(); nodeRanges.Clear(); }
 /// <summary>
 /// A node already stored with the same cell range is left untouched; otherwise it is removed from
 /// its old cells before being added to the new ones.
 /// </summary>
 internal void AddOrUpdate(int nodeId,Bounds bounds) { CellRange range=ToRange(bounds); CellRange previous; if(nodeRanges.TryGetValue(nodeId,out previous)) { if(previous.Equals(range)) return; RemoveFromRange(nodeId,previous); } nodeRanges[nodeId]=range; AddToRange(nodeId,range); }
 internal void Remove(int nodeId) { CellRange range; if(!nodeRanges.TryGetValue(nodeId,out range)) return; RemoveFromRange(nodeId,range); nodeRanges.Remove(nodeId); }
 /// <summary>
 /// results is cleared first, and as a set it holds each node once even when the node spans several
 /// visited cells; with cell size 2, bounds from x 0.5 to 3 visit x cells 0 and 1.
 /// </summary>
 internal void Query(Bounds bounds,HashSet<int> results) { results.Clear(); CellRange range=ToRange(bounds); for(int x=range.MinX;x<=range.MaxX;++x) for(int y=range.MinY;y<=range.MaxY;++y) for(int z=range.MinZ;z<=range.MaxZ;++z) { List<int> members; if(!cells.TryGetValue(new CellKey(x,y,z),out members)) continue; for(int index=0;index<members.Count;++index) results.Add(members[index]); } }
 private void AddToRange(int nodeId,CellRange range) { for(int x=range.MinX;x<=range.MaxX;++x) for(int y=range.MinY;y<=range.MaxY;++y) for(int z=range.MinZ;z<=range.MaxZ;++z) { CellKey key=new CellKey(x,y,z); List<int> members; if(!cells.TryGetValue(key,out members)) { members=RentList(); cells.Add(key,members); } members.Add(nodeId); } }
 /// <summary>
 /// Swap-with-last removal drops the first match without keeping list order; a cell left empty is
 /// removed and its list returned to the pool.
 /// </summary>
 private void RemoveFromRange(int nodeId,CellRange range) { for(int x=range.MinX;x<=range.MaxX;++x) for(int y=range.MinY;y<=range.MaxY;++y) for(int z=range.MinZ;z<=range.MaxZ;++z) { CellKey key=new CellKey(x,y,z); List<int> members; if(!cells.TryGetValue(key,out members)) continue; for(int index=members.Count-1;index>=0;--index) { if(members[index]!=nodeId) continue; int last=members.Count-1; members[index]=members[last]; members.RemoveAt(last); break; } if(members.Count==0) { cells.Remove(key); ReturnList(members); } } }
 private List<int> RentList() { if(listPool.Count>0) return listPool.Pop(); ++allocatedLists; return new List<int>(4); }
 /// <summary>
 /// Lists that grew past 64 slots are shrunk to 16 before pooling, so the pool does not keep large
 /// buffers.
 /// </summary>
 private void ReturnList(List<int> list) { list.Clear(); if(list.Capacity>64) list.Capacity=16; if(listPool.Count>=maximumPooledLists) { ++discardedLists; return; } listPool.Push(list); }
 private CellRange ToRange(Bounds bounds) { CellKey min=ToCell(bounds.min); CellKey max=ToCell(bounds.max); return new CellRange(min.X,min.Y,min.Z,max.X,max.Y,max.Z); }
 /// <summary>
 /// FloorToInt sends negative coordinates to negative cells, e.g. x = -0.1 with cell size 2 falls
 /// in cell -1, not 0.
 /// </summary>
 private CellKey ToCell(Vector3 position) { return new CellKey(Mathf.FloorToInt(position.x/cellSize),Mathf.FloorToInt(position.y/cellSize),Mathf.FloorToInt(position.z/cellSize)); } } }
