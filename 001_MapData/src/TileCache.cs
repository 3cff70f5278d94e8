/*
 * Keeps two shared caches of decoded resource sheets, one for tiles and one for objects, keyed by
 * a map-set value combined with an id, and parses several binary map, index, descriptor and image
 * formats into objects. LoadTile and LoadObject check a dictionary under syncRoot, read the file
 * with the lock released, then take the lock again to insert the sheet and stamp it with a rising
 * counter. TrimToBudget uses those stamps to evict the least recently used entries when
 * GetCachedBytes exceeds BudgetBytes. The file parsers walk a byte buffer with a hand-advanced
 * cursor, and LoadLegacyMap, LoadLstIndex, both descriptor loaders and LoadResource return null if
 * any step throws. DecodeImage expands run-coded 16-bit pixels into a four-byte-per-pixel buffer
 * and can pass it through BleedEdges.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;

namespace MapData {
	public static class TileCache {

		// 비트 레벨(0~v)을 0~255 범위로 투영한 팔레트
		private static byte[] BuildLevelTable( int v ) {
			// Maps each level x in 0..v to x*255/v using integer division, so 0 stays 0 and v
			// becomes 255; for v = 31, level 16 gives 4080/31 = 131. v must be positive, because v
			// = 0 divides by zero.
			byte[] w = new byte[v + 1];
			for ( int x = 0 ; x <= v ; x++ ) {
				w[x] = (byte) ( x * 255 / v );
			}
			return w;
		}

		public static string[] ListResourceFiles() {
			// Returns full paths of the files directly in the base directory; Directory.GetFiles
			// with no search option does not look into subfolders.
			return Directory.GetFiles( MapPaths.BaseDirectoryPath() );
		}

		// LRU 접근 시각 갱신.
		private static void Touch( bool isTile , uint key ) {
			// The pre-increment makes each stamp larger than every earlier one, so a larger value
			// means a more recent use. Every call site holds syncRoot, which this method relies on
			// because neither the increment nor the dictionary write is synchronized here.
			accessStamps[( isTile, key )] = ++accessCounter;
		}

		// 캐시에 쌓인 전체 바이트 계산 — 같은 리소스를 두 엔트리가 들고 있으면 이중 계산(보수적).
		public static long GetCachedBytes() {
			// The sheet references are copied under the lock and summed after it is released, so
			// the total can lag if another thread loads or evicts in between.
			List<TileSheet> v = [];
			lock ( syncRoot ) {
				v.AddRange( Tiles.Values );
				v.AddRange( Objects.Values );
			}
			long w = 0L;
			foreach ( TileSheet aa in v ) {
				w += aa.ByteSize();
			}
			return w; // 바이트
		}

		// 예산 초과분 해제.
		// 과정: 모든 리소스 premul 원본 회수(가벼움) → 그래도 초과하면 LRU 순으로 통째 해제(가장 오래 안 쓴 리소스부터).
		public static void TrimToBudget() {
			if ( BudgetBytes <= 0L ) {
				return;
			}

			// The starting total v is kept so both log lines can report the size before trimming.
			long v = GetCachedBytes();
			if ( v <= BudgetBytes ) {
				return;
			}

			// 1단계 — premul 만 회수 (락 밖에서).
			List<TileSheet> w = [];
			lock ( syncRoot ) {
				w.AddRange( Tiles.Values );
				w.AddRange( Objects.Values );
			}

			// Every cached sheet gets ReleasePremultiplied and stays in its dictionary; the total
			// is then measured again to decide whether eviction is still needed.
			foreach ( TileSheet ar in w ) {
				ar.ReleasePremultiplied();
			}

			long x = GetCachedBytes(); // 회수 후, 바이트
			if ( x <= BudgetBytes ) {
				Console.WriteLine( $"[rle] premul 회수: {v / 1048576L}MB → {x / 1048576L}MB" );
				return;
			}

			// 2단계 — 아직 넘치면 LRU 순으로 통째 해제 (마지막 접근 시각 순)
			List<TileSheet> y = [];
			// z counts evicted entries for the final log line.
			int z = 0;
			lock ( syncRoot ) {
				// Both dictionaries are merged into one list tagged true for tiles and false for
				// objects, the same key shape Touch writes, so a single sort orders them together.
				List<( (bool, uint) Key, TileSheet Value )> aa = []; // (캐시종류, id)
				foreach ( KeyValuePair<uint , TileSheet> ah in Tiles ) {
					aa.Add( ( (true, ah.Key), ah.Value ) );
				}

				foreach ( KeyValuePair<uint , TileSheet> ai in Objects ) {
					aa.Add( ( (false, ai.Key), ai.Value ) );
				}
				// Sorts by last-access stamp, oldest first; an entry with no stamp reads as 0 from
				// TryGetValue and sorts ahead of every stamped one. Example: stamps 7, 3 and none
				// are ordered none, 3, 7.
				aa.Sort( ( a , b ) => {
					accessStamps.TryGetValue( a.Key, out long sa );
					accessStamps.TryGetValue( b.Key, out long sb );
					return sa.CompareTo( sb );
				} );

				// af starts at the post-release total and drops by each evicted sheet's size, so
				// the loop stops once the running estimate reaches the budget without summing
				// again.
				long af = x;
				foreach ( ( (bool, uint) Key, TileSheet Value ) entry in aa ) {
					(bool tile, uint id) ak = entry.Key;
					TileSheet al = entry.Value;
					if ( af <= BudgetBytes ) {
						break; // 예산 안
					}

					// The entry and its stamp are removed while the lock is still held, so any
					// later lookup misses and reloads from disk.
					af -= al.ByteSize();
					if ( ak.tile ) {
						Tiles.Remove( ak.id );
					} else {
						Objects.Remove( ak.id );
					}
					accessStamps.Remove( ak );
					y.Add( al );
					z++;
				}
			}

			// y holds only sheets already removed from both dictionaries, so clearing them with
			// the lock released does not touch anything still cached.
			foreach ( TileSheet aq in y ) {
				aq.Clear(); // 락 밖에서 해제
			}

			// Sizes are logged in whole mebibytes, dividing by 1048576 and truncating.
			Console.WriteLine( $"[rle] LRU 해제 {z}그룹: {v / 1048576L}MB → {GetCachedBytes() / 1048576L}MB " +
			                   $"(budget {BudgetBytes / 1048576L}MB)" );
		}

		// ───────────────────────────────── 불러오기 ─────────────────────────────────

		// 캐시 키: 맵 세트 값(상위 8비트)과 id(하위 24비트)를 합침.
		private static uint MakeKey( string mapType , uint id ) {
			// The map-set value is shifted into bits 24-31 and only the low 24 bits of id are
			// kept, so ids that agree in their low 24 bits share a key; flag 2 with id 0x123 gives
			// 0x02000123.
			return (uint)( MapPaths.GetMapSetFlag( mapType ) << 24 ) | ( id & 0x00FFFFFFu );
		}

		public static TileSheet GetTile( uint id ) {
			// Uses the default map type, so GetTile(5) shares its cache entry with
			// LoadTile(DefaultMapType, 5).
			return LoadTile( MapPaths.DefaultMapType, id );
		}

		public static TileSheet LoadTile( string mapType , uint id ) {
			uint key = MakeKey( mapType, id );
			lock ( syncRoot ) {
				if ( Tiles.TryGetValue( key, out TileSheet hit ) ) {
					Touch( true, key ); // LRU 갱신
					return hit;
				}
			}

			// The file name pads the full id to five digits, so id 42 becomes Tile00042.irs. Two
			// threads that miss together can both load the file here, because the lock is not
			// held.
			string path = MapPaths.FindFileIgnoreCase( Path.Combine( MapPaths.GetTileFolder( mapType ), $"Tile{id:D5}.irs" ) );
			// A missing file or a failed parse returns null and caches nothing, so the next call
			// tries the disk again.
			if ( path == null ) {
				return null;
			}

			TileSheet loaded = LoadResource( path, 0 );
			if ( loaded == null ) {
				return null;
			}
			lock ( syncRoot ) {
				// The second check decides which copy is kept: if another thread inserted first,
				// its sheet is returned, so callers get the instance held in the dictionary.
				if ( Tiles.TryGetValue( key, out TileSheet existing ) ) {
					Touch( true, key ); // 경합으로 이미 로딩됐던 것 (LRU 갱신)
					return existing;
				}
				Tiles[key] = loaded;
				Touch( true, key );
			}

			return loaded;
		}

		public static TileSheet GetObject( uint id ) {
			return LoadObject( MapPaths.DefaultMapType, id );
		}

		public static TileSheet LoadObject( string mapType , uint id ) {
			uint key = MakeKey( mapType, id );
			lock ( syncRoot ) {
				if ( Objects.TryGetValue( key, out TileSheet hit ) ) {
					Touch( false, key ); // LRU 갱신
					return hit;
				}
			}

			// Same miss, load and recheck sequence as LoadTile, but with Obj-prefixed names and
			// the Objects dictionary, so tile and object ids are cached separately.
			string path = MapPaths.FindFileIgnoreCase( Path.Combine( MapPaths.GetObjectFolder( mapType ), $"Obj{id:D5}.irs" ) );
			if ( path == null ) {
				return null;
			}

			TileSheet loaded = LoadResource( path, 0 );
			if ( loaded == null ) {
				return null;
			}
			lock ( syncRoot ) {
				if ( Objects.TryGetValue( key, out TileSheet existing ) ) {
					Touch( false, key ); // 경합으로 이미 로딩됐던 것 (LRU 갱신)
					return existing;
				}
				Objects[key] = loaded;
				Touch( false, key );
				// LastObjectScale changes only when this call inserts a new object, not on a cache
				// hit or when another thread's copy is kept.
				LastObjectScale = loaded.GetScale();
			}

			return loaded;
		}

		public static void ClearCache() {
			// Every sheet is cleared while the lock is held, then both dictionaries and all stamps
			// are emptied, so the next load of any id goes to disk.
			lock ( syncRoot ) {
				foreach ( TileSheet item in Tiles.Values ) {
					item.Clear();
				}
				foreach ( TileSheet item in Objects.Values ) {
					item.Clear();
				}
				Tiles.Clear();
				Objects.Clear();
				accessStamps.Clear();
			}
		}

		// .jmm 이 있고 읽을 수 있으면 그것을 쓰고, 아니면 같은 이름의 .rmm (1.0) 으로 간다.
		public static Level LoadMap( string path ) {
			// An exception while checking or reading the newer file is swallowed and control falls
			// through to the legacy file with the same base name; a null result from Read falls
			// through as well after a log line.
			try {
				string mmFile = Path.ChangeExtension( path, ".jmm" );
				if ( File.Exists( mmFile ) && MapDataFile.IsValidFile( mmFile ) ) {
					Level jmap = MapDataFile.Read( mmFile, out List<MapSegment> miss, out List<string> fails );
					if ( jmap != null ) {
						// More than one entry in miss only logs a warning; the map is still
						// returned.
						if ( miss.Count > 1 ) {
							Console.WriteLine( $"[jmm] 경고: {Path.GetFileName( mmFile )} 은 리소스 팩을 {miss.Count}개 씁니다 — 이 로더는 단일 팩만 그립니다" );
						}
						foreach ( string f in fails ) {
							Console.WriteLine( "[jmm] " + f );
						}
						return jmap;
					}
					Console.WriteLine( "[jmm] 읽기 실패 — 1.0 으로 대체: " + Path.GetFileName( mmFile ) );
				}
			} catch {
			}
			// Returns null when the legacy file is also missing or unreadable, because
			// LoadLegacyMap catches its own errors.
			return LoadLegacyMap( Path.ChangeExtension( path, ".rmm" ) );
		}

		// 맵 데이터 1.0 (rmm): 헤더(u8+bytes) + u32 폭, u32 높이 + 이름(u8+bytes) + u32 리비전 + u32 경로수,
		// 경로수×(u16, u32 x4) + 폭*높이×8바이트 셀.
		public static Level LoadLegacyMap( string path ) {
			try {
				using FileStream vs = File.Open( path, FileMode.Open, FileAccess.Read );
				// The whole file is read into memory; vu is the cursor, and each read is followed
				// by advancing it by that field's width.
				byte[] vd = new byte[vs.Length];
				vs.ReadExactly( vd, 0, vd.Length );
				uint vu = 0; // 커서
				// The header is a one-byte length followed by that many characters; a mismatch
				// throws and the catch returns null.
				uint vv = ByteReader.ReadUnsignedByte( vd, vu );
				vu++;
				string vw = ByteReader.ReadCharString( vd, vu, vv );
				vu += vv;
				if ( vw != "RedMoon MapData 1.0" ) {
					throw new Exception( "Header No Matched" );
				}

				uint vx = ByteReader.ReadUInt32( vd, vu );
				vu += 4;
				uint vy = ByteReader.ReadUInt32( vd, vu );
				vu += 4;
				uint vz = ByteReader.ReadUnsignedByte( vd, vu );
				vu++;
				string vaa = ByteReader.ReadKoreanString( vd, vu, vz );
				vu += vz;
				uint vab = ByteReader.ReadUInt32( vd, vu );
				vu += 4;
				Level vac = new Level( (int)vx, (int)vy );
				vac.Title = vaa;
				vac.Revision = vab;

				uint vad = ByteReader.ReadUInt32( vd, vu );
				vu += 4;
				// Each path record takes 18 bytes, one u16 and four u32 values, and is stored as a
				// five-element list in file order.
				for ( uint vg = 0 ; vg < vad ; vg++ ) {
					uint vh = ByteReader.ReadUInt16( vd, vu );
					vu += 2;
					uint vi = ByteReader.ReadUInt32( vd, vu );
					vu += 4;
					uint vj = ByteReader.ReadUInt32( vd, vu );
					vu += 4;
					uint vk = ByteReader.ReadUInt32( vd, vu );
					vu += 4;
					uint vl = ByteReader.ReadUInt32( vd, vu );
					vu += 4;
					vac.Paths.Add( [vh, vi, vj, vk, vl] );
				}

				// Cells are stored row by row, so w is the row and x the column; each cell is 8
				// bytes, and byte 5 is never read.
				for ( uint w = 0 ; w < vy ; w++ ) {
					for ( uint x = 0 ; x < vx ; x++ ) {
						// The whole 8-byte cell is checked before reading, so a truncated cell
						// aborts and the method returns null rather than a partly filled map.
						if ( vu + 8 > vd.Length ) {
							throw new IndexOutOfRangeException( "Cursor exceeded buffer length." );
						}
						byte y = vd[vu];
						byte z = vd[vu + 1];
						byte aa = vd[vu + 2];
						byte ab = vd[vu + 3];
						byte ac = vd[vu + 4];
						byte ad = vd[vu + 6];
						byte ag = vd[vu + 7];
						vu += 8;
						// ah has 11 bits: the low 7 bits of byte 1 become bits 4-10 and the high
						// nibble of byte 0 becomes bits 0-3; y = 0xA0 and z = 0x03 give 48 + 10 =
						// 58.
						uint ah = ( (uint)( z & 127 ) << 4 ) + (uint)( ( y & 240 ) >> 4 );
						// ai is the top 7 bits of byte 7.
						uint ai = (uint)( ag >> 1 );
						// aj has 10 bits: byte 3 shifted left by 2 plus the top two bits of byte
						// 2; ab = 1 and aa = 0xC0 give 4 + 3 = 7.
						uint aj = ( (uint)( ab & 255 ) << 2 ) + (uint)( ( aa & 192 ) >> 6 );
						// ak takes the low six bits of byte 2 shifted left once, plus the high bit
						// of byte 1 that ah leaves out.
						uint ak = ( (uint)( aa & 63 ) << 1 ) + (uint)( ( z & 0x80 ) >> 7 );
						uint al = (uint)ad;
						// am is byte 4 divided by 8 with truncation, so 23 gives 2.
						uint am = (uint)( ac / 8 );
						vac.SetCell( (int)x, (int)w, new FrameRect( ah, ai, aj, ak, al, am ) );
						// Only cells with a nonzero first or last id are added to Objects.
						if ( ah != 0 || ai != 0 ) {
							vac.Objects.Set( (int)x, (int)w, new SegmentRecord { FirstId = ah, LastId = ai } );
						}
					}
				}

				return vac;
			} catch {
				return null;
			}
		}

		// .lst — "RedMoon Lst File". 항목: 이름(u8+bytes) + u32 두 개, 두 값이 다르면 u32 하나 더.
		public static EntryMap LoadLstIndex( string path ) {
			// readbuf starts as null so the finally block returns the pooled array only if Rent
			// succeeded.
			byte[] readbuf = null;
			try {
				EntryMap k = new EntryMap();
				using FileStream s = File.Open( path, FileMode.Open, FileAccess.Read );
				int fl0 = (int)s.Length;
				// Rent can return a larger array than requested; only the first fl0 bytes are
				// filled and parsed.
				readbuf = ArrayPool<byte>.Shared.Rent( fl0 );
				s.ReadExactly( readbuf, 0, fl0 );
				uint u = 0;
				uint w = ByteReader.ReadUnsignedByte( readbuf, u );
				u++;
				string x = ByteReader.ReadCharString( readbuf, u, w );
				u += w;
				if ( x != "RedMoon Lst File" ) {
					throw new Exception();
				}

				uint y = ByteReader.ReadUnsignedByte( readbuf, u );
				u++;
				u += y; // 파싱만 하고 버린다
				u += 4; // 파싱만 하고 버린다

				uint ab = ByteReader.ReadUInt32( readbuf, u );
				u += 4;
				for ( uint ac = 0 ; ac < ab ; ac++ ) {
					uint ad = ByteReader.ReadUnsignedByte( readbuf, u );
					u++;
					string ae = ByteReader.ReadUtf8String( readbuf, u, ad );
					u += ad;
					uint af = ByteReader.ReadUInt32( readbuf, u );
					u += 4;
					uint ag = ByteReader.ReadUInt32( readbuf, u );
					u += 4;
					uint ah;
					// A third u32 is present only when the two values differ, otherwise 0 is used:
					// af = 10 with ag = 12 reads 12 bytes after the name, while af = ag = 10 reads
					// 8.
					if ( af != ag ) {
						ah = ByteReader.ReadUInt32( readbuf, u );
						u += 4;
					} else {
						ah = 0;
					}
					k.Add( af, new Label( ae, af, ag, ah ) );
				}

				return k;
			} catch {
				return null;
			} finally {
				if (readbuf != null) ArrayPool<byte>.Shared.Return(readbuf);
			}
		}

		// "CSMI File 2.0" 묶음 — u32 파일수, 파일마다 헤더·이름·설명·부가정보, 페이지별 패턴, 인덱스 표.
		// 이름이 obj.gpd / tile.gpd 이면 패턴 항목을 패턴 번호별 그룹 인덱스에도 모은다.
		public static DescriptorRegistry LoadCsmiFile( string path ) {
			byte[] readbuf = null;
			try {
				DescriptorRegistry z = new DescriptorRegistry();
				using FileStream s = File.Open( path, FileMode.Open, FileAccess.Read );
				int fl0 = (int)s.Length;
				readbuf = ArrayPool<byte>.Shared.Rent( fl0 );
				s.ReadExactly( readbuf, 0, fl0 );
				uint u = 0;
				uint fileCount = ByteReader.ReadUInt32( readbuf, u );
				u += 4;
				// The header is checked again for each bundled file, so one bad header anywhere
				// discards the whole registry through the catch.
				for ( int file = 0 ; file < fileCount ; file++ ) {
					uint headerLen = ByteReader.ReadUnsignedByte( readbuf, u );
					u++;
					string header = ByteReader.ReadCharString( readbuf, u, headerLen );
					u += headerLen;
					if ( header != "CSMI File 2.0" ) {
						throw new Exception( "Header No Matched" );
					}

					// id keys every descriptor and index read for this file; the two 4-byte fields
					// after it are skipped.
					uint id = ByteReader.ReadUInt32( readbuf, u );
					u += 4;
					u += 4;
					u += 4;
					uint nameLen = ByteReader.ReadUnsignedByte( readbuf, u );
					u++;
					string name = ByteReader.ReadCharString( readbuf, u, nameLen );
					u += nameLen;
					// An empty name falls back to the bundle's own file name.
					if ( name == "" ) {
						name = Path.GetFileName( path );
					}
					u += 4;
					u += 4;
					byte shortLen = ByteReader.ReadByte( readbuf, u );
					u++;
					uint descLen;
					// The description length is one byte, except that 255 means the real length
					// follows as a u16; a first byte of 200 means 200 characters.
					if ( shortLen == 255 ) {
						descLen = ByteReader.ReadUInt16( readbuf, u );
						u += 2;
					} else {
						descLen = shortLen;
					}
					string desc = ByteReader.ReadCharString( readbuf, u, descLen );
					u += descLen;
					uint extraLen = ByteReader.ReadUnsignedByte( readbuf, u );
					u++;
					string extra = ByteReader.ReadUtf8String( readbuf, u, extraLen );
					u += extraLen;
					uint pageCount = ByteReader.ReadUInt32( readbuf, u );
					u += 4;
					IdIndex groups = new IdIndex();
					for ( int page = 0 ; page < pageCount ; page++ ) {
						// Each pattern record is eleven 4-byte fields followed by aq 4-byte
						// entries.
						uint patternCount = ByteReader.ReadUInt32( readbuf, u );
						u += 4;
						for ( int pattern = 0 ; pattern < patternCount ; pattern++ ) {
							uint af = ByteReader.ReadUInt32( readbuf, u );
							u += 4;
							uint ag = ByteReader.ReadUInt32( readbuf, u );
							u += 4;
							uint ah = ByteReader.ReadUInt32( readbuf, u );
							u += 4;
							uint ai = ByteReader.ReadUInt32( readbuf, u );
							u += 4;
							uint aj = ByteReader.ReadUInt32( readbuf, u );
							u += 4;
							int ak = ByteReader.ReadInt32( readbuf, u );
							u += 4;
							uint al = ByteReader.ReadUInt32( readbuf, u );
							u += 4;
							uint am = ByteReader.ReadUInt32( readbuf, u );
							u += 4;
							uint ao = ByteReader.ReadUInt32( readbuf, u );
							u += 4;
							uint ap = ByteReader.ReadUInt32( readbuf, u );
							u += 4;
							uint aq = ByteReader.ReadUInt32( readbuf, u );
							u += 4;
							List<uint> @as = [];
							for ( int at = 0 ; at < aq ; at++ ) {
								@as.Add( ByteReader.ReadUInt32( readbuf, u ) );
								// For these two names each entry is also added to the group
								// numbered by the pattern's position within its page, so pattern 0
								// of every page feeds group 0.
								if ( name == "obj.gpd" || name == "tile.gpd" ) {
									groups.AddToGroup( pattern, ByteReader.ReadUInt32( readbuf, u ) );
								}
								u += 4;
							}

							z.AddDescriptor( id,
								new Descriptor( (uint)page, (uint)pattern, name, desc, extra, af, ag, ah, ai, aj, ap, (int)al, (int)am, ak, ao, id, @as ) );
						}
					}

					// The grouped index is registered only when GroupCount(0) is positive.
					if ( groups.GroupCount( 0 ) > 0 ) {
						z.AddIndex( id, groups );
					}

					// Index table: a count, then for each index a count of u16 ids; an index with
					// a count of 0 receives a single id 0.
					uint bm = ByteReader.ReadUInt32( readbuf, u );
					u += 4;
					for ( int bn = 0 ; bn < bm ; bn++ ) {
						IdIndex bp = new IdIndex();
						uint bo = ByteReader.ReadUInt32( readbuf, u );
						u += 4;
						for ( int bq = 0 ; bq < bo ; bq++ ) {
							uint br = ByteReader.ReadUInt16( readbuf, u );
							u += 2;
							bp.AddId( br );
						}
						if ( bo == 0 ) {
							bp.AddId( 0 );
						}

						z.AddIndex( id, bp );
					}

					// A 4-byte field closes each bundled file and is skipped.
					u += 4;
				}

				return z;
			} catch {
				return null;
			} finally {
				if (readbuf != null) ArrayPool<byte>.Shared.Return(readbuf);
			}
		}

		// "CSMI File 2.0" 묶음 (간단형) — u32 파일수, 파일마다 헤더·이름 세 개, 페이지별 패턴(u32 x8, s32, u32, u32 항목수 + 항목들), 인덱스 표.
		public static DescriptorRegistry LoadCsmiFileCompact( string path ) {
			byte[] readbuf = null;
			try {
				DescriptorRegistry a1 = new DescriptorRegistry();
				using FileStream s = File.Open( path, FileMode.Open, FileAccess.Read );
				int fl0 = (int)s.Length;
				readbuf = ArrayPool<byte>.Shared.Rent( fl0 );
				s.ReadExactly( readbuf, 0, fl0 );
				uint u = 0;
				uint w = ByteReader.ReadUInt32( readbuf, u );
				u += 4;
				// Follows the LoadCsmiFile layout, but every string has a one-byte length, the
				// second string is UTF-8 and the third plain characters, there is no empty-name
				// fallback, no grouped index is built, and empty index tables get no id.
				for ( uint ab = 0 ; ab < w ; ab++ ) {
					uint ac = ByteReader.ReadUnsignedByte( readbuf, u );
					u++;
					string ad = ByteReader.ReadCharString( readbuf, u, ac );
					u += ac;
					if ( ad != "CSMI File 2.0" ) {
						throw new Exception();
					}

					uint af = ByteReader.ReadUInt32( readbuf, u );
					u += 4;
					u += 4;
					u += 4;
					uint ag = ByteReader.ReadUnsignedByte( readbuf, u );
					u++;
					string ah = ByteReader.ReadCharString( readbuf, u, ag );
					u += ag;
					u += 4;
					u += 4;
					uint ai = ByteReader.ReadUnsignedByte( readbuf, u );
					u++;
					string aj = ByteReader.ReadUtf8String( readbuf, u, ai );
					u += ai;
					uint ak = ByteReader.ReadUnsignedByte( readbuf, u );
					u++;
					string al = ByteReader.ReadCharString( readbuf, u, ak );
					u += ak;
					uint am = ByteReader.ReadUInt32( readbuf, u );
					u += 4;
					for ( uint ao = 0 ; ao < am ; ao++ ) {
						uint aq = ByteReader.ReadUInt32( readbuf, u );
						u += 4;
						for ( uint ar = 0 ; ar < aq ; ar++ ) {
							uint @as = ByteReader.ReadUInt32( readbuf, u );
							u += 4;
							uint at = ByteReader.ReadUInt32( readbuf, u );
							u += 4;
							uint au = ByteReader.ReadUInt32( readbuf, u );
							u += 4;
							uint av = ByteReader.ReadUInt32( readbuf, u );
							u += 4;
							uint aw = ByteReader.ReadUInt32( readbuf, u );
							u += 4;
							uint ax = ByteReader.ReadUInt32( readbuf, u );
							u += 4;
							uint ay = ByteReader.ReadUInt32( readbuf, u );
							u += 4;
							uint az = ByteReader.ReadUInt32( readbuf, u );
							u += 4;
							int ba = ByteReader.ReadInt32( readbuf, u );
							u += 4;
							uint bb = ByteReader.ReadUInt32( readbuf, u );
							u += 4;
							uint bc = ByteReader.ReadUInt32( readbuf, u );
							u += 4;
							List<uint> bd = [];
							for ( uint be = 0 ; be < bc ; be++ ) {
								bd.Add( ByteReader.ReadUInt32( readbuf, u ) );
								u += 4;
							}

							// ao and ar, the page and pattern positions, are the first two
							// arguments, and af is passed again near the end.
							a1.AddDescriptor( af, new Descriptor( ao, ar, ah, aj, al, @as, at, au, av, aw, ax, (int)ay, (int)az, ba, bb, af, bd ) );
						}
					}

					uint bf = ByteReader.ReadUInt32( readbuf, u );
					u += 4;
					for ( uint bg = 0 ; bg < bf ; bg++ ) {
						uint bh = ByteReader.ReadUInt32( readbuf, u );
						IdIndex bp = new IdIndex();
						u += 4;
						for ( uint bi = 0 ; bi < bh ; bi++ ) {
							uint bj = ByteReader.ReadUInt16( readbuf, u );
							u += 2;
							bp.AddId( bj );
						}

						a1.AddIndex( af, bp );
					}

					u += 4;
				}

				return a1;
			} catch {
				return null;
			} finally {
				if (readbuf != null) ArrayPool<byte>.Shared.Return(readbuf);
			}
		}

		// ──────────────────────────────── Graphics ────────────────────────────────

		public static TileSheet LoadResource( string path , uint format = 0 ) {
			try {
				using FileStream s = File.Open( path, FileMode.Open, FileAccess.Read );
				int len = (int)s.Length;
				byte[] t = new byte[len];
				s.ReadExactly( t, 0, len );
				uint u = 0;
				// The first 14 bytes must equal the expected header, including its trailing NUL
				// character; HeaderLength holds the same 14.
				string w2 = ByteReader.ReadCharString( t, u, 14 );
				u += 14;
				if ( w2 != "Resource File\0" ) {
					throw new Exception();
				}

				// x goes through TileSheet.ParseScale, and y is the number of u32 image offsets
				// that follow.
				uint x = ByteReader.ReadUInt32( t, u );
				u += 4;
				uint y = ByteReader.ReadUInt32( t, u );
				u += 4;
				uint[] z = new uint[y];
				for ( int aa = 0 ; aa < y ; aa++ ) {
					z[aa] = ByteReader.ReadUInt32( t, u );
					u += 4;
				}

				TileSheet ac = new TileSheet();
				ac.SetScale( TileSheet.ParseScale( x ) );
				// The full file buffer and the offset table go to Initialize, with the file name
				// minus its extension as the label.
				ac.Initialize( t, z, format, Path.GetFileNameWithoutExtension( path ) );
				return ac;
			} catch {
				return null;
			}
		}

		public static TileImage DecodeImage( byte[] data , uint[] offsets , int index , uint format , string label ) {
			try {
				// An offset of 0 marks an absent image and yields an empty TileImage.
				if ( offsets[index] == 0 ) {
					return new TileImage();
				}

				uint aa = offsets[index];
				// ab is the encoded length; mc counts bytes consumed after it, starting with the
				// four u32 fields and the 16 skipped bytes, and decoding stops once mc passes ab.
				uint ab = ByteReader.ReadUInt32( data, aa );
				aa += 4;
				uint mc = 0;
				uint ad = ByteReader.ReadUInt32( data, aa );
				aa += 4;
				mc += 4;
				uint ae = ByteReader.ReadUInt32( data, aa );
				aa += 4;
				mc += 4;
				uint af = ByteReader.ReadUInt32( data, aa );
				aa += 4;
				mc += 4;
				uint ag = ByteReader.ReadUInt32( data, aa );
				aa += 4;
				mc += 4;
				aa += 16;
				mc += 16;
				// The buffer is (ad+af) by (ae+ag) pixels at 4 bytes each: ad = 2, af = 10, ae =
				// 1, ag = 5 give 12*6*4 = 288 bytes. A size of zero or 256,000,000 bytes and above
				// returns an empty image without allocating.
				long xy = (long)ad + af;
				long wh = (long)ae + ag;
				long bufSize = xy * wh * 4;
				if ( bufSize <= 0 || bufSize >= 256000000L ) {
					return new TileImage { Label = "" };
				}
				byte[] ah = new byte[bufSize];
				long ai = 0;
				long aj = 0;
				uint ak = ad + af;
				// ak is the row width in pixels, and al is the byte offset of column ad in row ae,
				// where pixel runs start; with the numbers above, al = 12*1*4 + 2*4 = 56.
				long al = ak * ae * 4 + ad * 4;
				bool am = format == 4 || format == 5;
				while ( mc <= ab && aa < data.Length ) {
					bool ao = false;
					// Opcode 0 ends decoding, 1 copies a pixel run, 2 skips pixels, 3 moves to the
					// next row; any other byte is ignored.
					byte ap = ByteReader.ReadByte( data, aa );
					aa++;
					mc++;
					switch ( ap ) {
						case 0:
							ao = true;
							break;
						case 1:
							uint aq = ByteReader.ReadUInt32( data, aa );
							aa += 4;
							mc += 4;
							for ( int ar = 0 ; ar < aq; ar++ ) {
								uint @as = ByteReader.ReadUInt16( data, aa ); // RGB16 5:6:5
								// Each 5:6:5 channel is widened through the level tables and
								// written as B, G, R, A at row aj and column ai, offset from al.
								byte at = FiveBitLevels[( @as >>> 11 ) & 31];
								byte au = SixBitLevels[( @as >>> 5 ) & 63];
								byte av = FiveBitLevels[@as & 31];
								byte aw = 255;
								// In formats 4 and 5, a pixel whose three widened channels are all
								// at most 128 gets alpha (R+G+B)/2, so 100, 60, 20 gives 90; all
								// other pixels keep alpha 255.
								if ( am && at <= 128 && au <= 128 && av <= 128 ) {
									aw = (byte)( ( at + au + av ) / 2 );
								}

								aa += 2;
								mc += 2;
								long ax = al + aj * ak * 4 + ai * 4;
								ah[ax + 0] = av;
								ah[ax + 1] = au;
								ah[ax + 2] = at;
								ah[ax + 3] = aw;
								ai++;
							}

							break;
						case 2:
							int ay = (int)ByteReader.ReadUInt32( data, aa );
							aa += 4;
							mc += 4;
							// The skip count is halved before the column advances, so ay = 10
							// moves ai by 5 pixels; pixels skipped over keep the zero bytes the
							// new array starts with.
							ai += (int)( ay / 2 );
							break;
						case 3:
							// The row advances and the column ai goes back to 0.
							aj++;
							ai = 0;
							break;
					}

					if ( ao || mc > ab ) {
						break;
					}
				}

				// Bleeding runs over the full ak by wh buffer, and any exception from it is
				// ignored so the decoded pixels are still returned.
				if ( !DisableEdgeBleed ) {
					try {
						BleedEdges( ah, (int)ak, (int)wh );
					} catch {
					}
				}

				return new TileImage( ad, ae, af, ag, ah ) { Label = label };
			} catch {
				return new TileImage();
			}
		}

		// 투명 픽셀에 닿은 마젠타 계열 불투명 픽셀을 주변(8방) 마젠타 아닌 불투명 픽셀 색의 평균으로 덮는다 — 최대 3회 안쪽으로 확장.
		// 마젠타 픽셀이 불투명 픽셀의 20% 이상이면 그림 자체의 색으로 보고 건드리지 않는다.
		private static void BleedEdges( byte[] v , int w , int x ) {
			// Returns early for images 2 pixels or less wide or tall, or for a buffer shorter than
			// w*x*4 bytes.
			if ( v == null || w <= 2 || x <= 2 || (long)w * x * 4L > v.Length ) {
				return;
			}

			long opaque = 0L;
			long magenta = 0L;
			for ( int i = 0 ; i < w * x ; i++ ) {
				int o = i * 4;
				if ( v[o + 3] == 255 ) {
					opaque++;
					if ( IsMagenta( o ) ) {
						magenta++;
					}
				}
			}

			// 100 opaque pixels with 20 magenta give 100 >= 100, so nothing changes; with 19
			// magenta the passes run.
			if ( opaque == 0L || magenta * 5L >= opaque ) {
				return;
			}

			// filled marks pixels recoloured in earlier passes; from the second pass on they count
			// as open neighbours, so the recolouring moves inward one pixel per pass.
			bool[] filled = new bool[w * x];
			List<(int Index, byte B, byte G, byte R)> changes = [];
			for ( int pass = 0 ; pass < 3 ; pass++ ) {
				changes.Clear();
				for ( int row = 0 ; row < x ; row++ ) {
					for ( int col = 0 ; col < w ; col++ ) {
						int idx = row * w + col;
						int o = idx * 4;
						if ( filled[idx] || v[o + 3] != 255 || !IsMagenta( o ) ) {
							continue;
						}

						// A candidate qualifies when one of its four side neighbours is fully
						// transparent or, after the first pass, already filled.
						bool edge = ( col > 0 && IsOpen( o - 4, idx - 1, pass ) )
						            || ( col < w - 1 && IsOpen( o + 4, idx + 1, pass ) )
						            || ( row > 0 && IsOpen( o - w * 4, idx - w, pass ) )
						            || ( row < x - 1 && IsOpen( o + w * 4, idx + w, pass ) );
						if ( !edge ) {
							continue;
						}

						int sumB = 0;
						int sumG = 0;
						int sumR = 0;
						int count = 0;
						// The new colour averages every opaque, non-magenta pixel among the eight
						// around it, with integer division; a candidate with none is skipped this
						// pass.
						for ( int dy = -1 ; dy <= 1 ; dy++ ) {
							for ( int dx = -1 ; dx <= 1 ; dx++ ) {
								if ( dx == 0 && dy == 0 ) {
									continue;
								}

								int nx = col + dx;
								int ny = row + dy;
								if ( nx < 0 || ny < 0 || nx >= w || ny >= x ) {
									continue;
								}

								int n = ( ny * w + nx ) * 4;
								if ( v[n + 3] == 255 && !IsMagenta( n ) ) {
									sumB += v[n];
									sumG += v[n + 1];
									sumR += v[n + 2];
									count++;
								}
							}
						}

						if ( count > 0 ) {
							changes.Add( ( idx, (byte)( sumB / count ), (byte)( sumG / count ), (byte)( sumR / count ) ) );
						}
					}
				}

				// Changes are collected for the whole pass and applied afterwards, so a pixel
				// recoloured in this pass does not open its neighbours until the next one; a pass
				// with no changes ends the loop.
				if ( changes.Count == 0 ) {
					break;
				}

				foreach ( (int Index, byte B, byte G, byte R) c in changes ) {
					int o = c.Index * 4;
					v[o] = c.B;
					v[o + 1] = c.G;
					v[o + 2] = c.R;
					filled[c.Index] = true;
				}
			}

			// Magenta here means red and blue each exceed green by more than 48; B 200, G 100, R
			// 160 qualifies.
			bool IsMagenta( int i ) => v[i + 2] > v[i + 1] + 48 && v[i] > v[i + 1] + 48;

			// Open means fully transparent, or filled in an earlier pass once pass is above 0.
			bool IsOpen( int n , int nIdx , int pass ) => v[n + 3] == 0 || ( pass > 0 && filled[nIdx] );
		}

		public const int HeaderLength = 14;
		/// <summary>
		/// When set, DecodeImage skips BleedEdges and returns the decoded colours unchanged.
		/// </summary>
		public static bool DisableEdgeBleed;

		private static readonly byte[] FiveBitLevels = BuildLevelTable( 31 ); // 5비트(0~31) 확장 팔레트
		private static readonly byte[] SixBitLevels = BuildLevelTable( 63 ); // 6비트(0~63) 확장 팔레트

		// ID 기반 리소스 캐시 (타일/오브젝트 분리).
		public static readonly Dictionary<uint , TileSheet> Tiles = [];
		public static readonly Dictionary<uint , TileSheet> Objects = [];
		private static readonly Dictionary<(bool tile, uint id), long> accessStamps = []; // (캐시종류, 키) → 마지막 접근 시각 (LRU 판단)
		private static long accessCounter; // 마지막 접근 시각 (누적)
		/// <summary>
		/// Holds the scale of the last object inserted by LoadObject, and 1 before any insert.
		/// </summary>
		public static int LastObjectScale = 1;

		// 맵 리소스 예산 상한(바이트) — 0 이하면 해제하지 않는다.
		public static long BudgetBytes = 512L << 20;
		/// <summary>
		/// Guards Tiles, Objects, accessStamps and accessCounter; loaders read files and
		/// TrimToBudget clears sheets with it released, while ClearCache clears sheets while
		/// holding it.
		/// </summary>
		private static readonly object syncRoot = new object();
	}
}
