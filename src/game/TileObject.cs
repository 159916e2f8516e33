/*
 * Places square objects on a tile grid and answers geometric queries about their footprint. Tile
 * records grid coordinates, a world offset, the object occupying it and the units standing on it.
 * TiledObject snaps to a tile with FitTile, then Occupy marks every tile of its size-by-size
 * footprint and Unoccupy clears them, so FitTile must come first. The edge and corner queries
 * treat the footprint as an axis-aligned square in the x-z plane, widened by a radius, and return
 * a point on its edge or one of its corners.
 */
namespace game
{
   using System.Collections.Generic;
   using UnityEngine;

   public class Tile
   {
      protected int _x;
      protected int _y;
      protected float _gx;
      protected float _gy;
      protected TiledObject _occupied;
      protected List<ctrlUnit> _units = new List<ctrlUnit>();

      public int x { get { return _x; } set { _x = value; } }
      public int y { get { return _y; } set { _y = value; } }
      public float gx { get { return _gx; } set { _gx = value; } }
      public float gy { get { return _gy; } set { _gy = value; } }
      public TiledObject occupied { get { return _occupied; } set { _occupied = value; } }
      public List<ctrlUnit> units { get { return _units; } }

      public void AddUnit( ctrlUnit unit )
      {
         _units.Add( unit );
      }

      public void DelUnit( ctrlUnit unit )
      {
          _units.Remove( unit );
      }
   }

   public class TiledObject : ctrlEntityBase
   {
      public enum State
      {
         None,
         Normal,
         Destroyed,
         Destroying,
      }

      protected Tile _fit_tile = null;
      protected Tile _base_tile = null;
      protected State _state;

      protected int _team = 0;
      public override int team { get { return _team; } set { _team = value; } }
      /// <summary>
      /// Teams 1 and 3 are enemies of teams 2 and 4; team 0 and any other value are enemies of
      /// nobody.
      /// </summary>
      public override bool isEnemy( int team )
      {
         switch( _team )
         {
            case 1 :
            case 3 :
               if( team == 2 || team == 4 ) return true;
            break;
            case 2 :
            case 4 :
               if( team == 1 || team == 3 ) return true;
            break;
         }

         return false;
      }
      /// <summary>
      /// Only the Normal state counts as alive; None, Destroying and Destroyed all report dead.
      /// </summary>
      public override bool is_dead { get { return !( _state == State.Normal ); } }
      /// <summary>
      /// The base size of 0 makes Occupy and Unoccupy mark no tiles.
      /// </summary>
      public virtual int size { get { return 0; } }
      public override Vector3 getBattlePosition( Vector3 atker_pos )
      {
         return calcNearEdgePoint( atker_pos, 0f );
      }

      public void FitTile( Vector3 target_pos )
      {
         // When no tile is found the object stays where it is and the fitted tile is unchanged.
         Tile tile = Field.instance.FindNearObjectTile( target_pos, 4 );
         if( tile == null ) return;

         FitTile( tile );
      }

      public void FitTile( Tile target_tile )
      {
         Vector3 pos = Field.instance.transform.localPosition;
         // Centres the footprint on its tiles: the offset grows by 6.5 per extra tile, e.g. size 3
         // adds 13 on x and z, and size 1 adds nothing.
         pos.x += target_tile.gx + ( size - 1 ) * 0.5f * 13f;
         pos.z += target_tile.gy + ( size - 1 ) * 0.5f * 13f;
         pos.y = 0;
         transform.localPosition = pos;

         _fit_tile = target_tile;
      }

      public void Occupy()
      {
         if( _fit_tile == null ) return;
         
         // Clears the previous footprint first, so moving an object leaves no stale occupied tiles
         // behind.
         Unoccupy();
         _base_tile = _fit_tile;

         for( int j = 0; j < size; ++j )
         {
            for( int i = 0; i < size; ++i )
            {
               // The footprint extends in +x and +y from the base tile; null tiles are skipped.
               Tile tile = Field.instance.GetTile( _base_tile.x + i, _base_tile.y + j );
               if( tile == null ) continue;

               tile.occupied = this;
            }
         }
      }

      public void Unoccupy()
      {
         if( _base_tile == null ) return;

         for( int j = 0; j < size; ++j )
         {
            for( int i = 0; i < size; ++i )
            {
               Tile tile = Field.instance.GetTile( _base_tile.x + i, _base_tile.y + j );
               if( tile == null ) continue;

               tile.occupied = null;
            }
         }
      }

      public Vector3 calcNearEdgePoint( Vector3 ori_pos, float radius )
      {
         float[] dist = new float[4];
         Vector3[] pt_near = new Vector3[4];
         Vector3 loc_pos = transform.localPosition;
         // Half-width of the widened square, e.g. size 2 with radius 1 gives 2*13*0.5+1 = 14.
         float length = size * 13 * 0.5f + radius;

         Vector2 left_top = new Vector2( loc_pos.x - length, loc_pos.z - length );
         Vector2 right_top = new Vector2( loc_pos.x + length, loc_pos.z - length );
         Vector2 right_bottom = new Vector2( loc_pos.x + length, loc_pos.z + length );
         Vector2 left_bottom = new Vector2( loc_pos.x - length, loc_pos.z + length );
         
         for( int i = 0; i < 4; ++i )
         {
            pt_near[i] = Vector3.zero;
         }

         dist[0] = Dist2LineSegment( ori_pos.x, ori_pos.z, left_top.x, left_top.y, right_top.x, right_top.y, ref pt_near[0].x, ref pt_near[0].z );
         dist[1] = Dist2LineSegment( ori_pos.x, ori_pos.z, right_top.x, right_top.y, right_bottom.x, right_bottom.y, ref pt_near[1].x, ref pt_near[1].z );
         dist[2] = Dist2LineSegment( ori_pos.x, ori_pos.z, right_bottom.x, right_bottom.y, left_bottom.x, left_bottom.y, ref pt_near[2].x, ref pt_near[2].z );
         dist[3] = Dist2LineSegment( ori_pos.x, ori_pos.z, left_bottom.x, left_bottom.y, left_top.x, left_top.y, ref pt_near[3].x, ref pt_near[3].z );
         
         float min = -1;
         Vector3 min_pt = Vector3.zero;
         for( int i = 0; i < 4; ++i )
         {
            // Every candidate point has y 0, so the y of ori_pos adds the same amount to each
            // squared distance and cannot change which point is nearest.
            float diff = ( ori_pos - pt_near[i] ).magnitude;
            if( min == -1 || diff < min )
            {
               min = diff;
               min_pt = pt_near[i];
            }
         }

         return min_pt;
      }

      public Vector3 calcNearApexPoint( Vector3 curr_pos, Vector3 target_pos, float radius )
      {
         Vector3 loc_pos = transform.localPosition;
         float length = size * 13 * 0.5f + radius;

         Vector3[] aPts = new Vector3[ 4 ];
         aPts[ 0 ] = new Vector3( loc_pos.x - length, 0, loc_pos.z - length );
         aPts[ 1 ] = new Vector3( loc_pos.x + length, 0, loc_pos.z - length );
         aPts[ 2 ] = new Vector3( loc_pos.x + length, 0, loc_pos.z + length );
         aPts[ 3 ] = new Vector3( loc_pos.x - length, 0, loc_pos.z + length );

         float[] dists = new float[ 4 ];
         for( int i = 0; i < 4; ++i )
         {
            dists[ i ] = ( curr_pos - aPts[ i ] ).magnitude;
         }

         // Sorts the corners by distance from curr_pos so that the first two are the two nearest
         // it.
         for( int i = 0; i < 4; ++i )
         {
            for( int j = i; j < 4; ++j )
            {
               // sort by distance
               if( dists[ i ] > dists[ j ] )
               {
                  Vector3 temp_pt = aPts[ i ];
                  float temp_dist = dists[ i ];

                  aPts[ i ] = aPts[ j ];
                  dists[ i ] = dists[ j ];

                  aPts[ j ] = temp_pt;
                  dists[ j ] = temp_dist;
               }
            }
         }

         for( int i = 0; i < 4; ++i )
         {
            dists[ i ] = ( target_pos - aPts[ i ] ).magnitude;
         }

         // Of the two corners nearest curr_pos, returns the one nearest target_pos; e.g. from a
         // point directly left of the square, only the two left corners are candidates.
         float min = -1;
         Vector3 near_pt = Vector3.zero;
         // with close 2 points of current position
         for( int i = 0; i < 2; ++i )
         {
            if( min == -1 || dists[ i ] < min )
            {
               min = dists[ i ];
               near_pt = aPts[ i ];
            }
         }

         return near_pt;
      }

      protected float Dist2LineSegment( float px, float py, float x1, float y1, float x2, float y2, ref float nearx, ref float neary )
      {
         float diffx = x2 - x1;
         float diffy = y2 - y1;
         // A zero-length segment would divide by zero below, so its single point is used directly.
         if( diffx == 0 && diffy == 0 )
         {
            diffx = px - x1;
            diffy = py - y1;
            nearx = x1;
            neary = y1;
            return Mathf.Sqrt( diffx * diffx + diffy * diffy );
         }

         // u is the projection of the point onto the segment as a fraction of its length; e.g.
         // segment (0,0)-(10,0) and point (4,3) give u 0.4, nearest point (4,0) and distance 3.
         float u = ( ( px - x1 ) * diffx + ( py - y1 ) * diffy ) / ( diffx * diffx + diffy * diffy );
         // Projections before the start or past the end are clamped to that endpoint.
         if( u < 0 )
         {
            diffx = px - x1;
            diffy = py - y1;
            nearx = x1;
            neary = y1;
         }
         else if( u > 1 )
         {
            diffx = px - x2;
            diffy = py - y2;
            nearx = x2;
            neary = y2;
         }
         else
         {
            nearx = x1 + u * diffx;
            neary = y1 + u * diffy;
            diffx = px - nearx;
            diffy = py - neary;
         }

         return Mathf.Sqrt( diffx * diffx + diffy * diffy );
      }
   }
}
