/*
 * Scatters billboard sprites over the upward-facing triangles of every qualifying renderer in a
 * map instance. ApplySprites walks the renderers and their numbered slot properties,
 * ParseDefinitions turns each property's JSON into definitions, and BuildSpriteMesh samples
 * triangles and feeds quads to SpriteMeshBuilder. BuildSpriteMesh then wraps the resulting mesh in
 * a new material and a new GameObject under the renderer's root. Each mesh and material it creates
 * is kept in instance lists so that Clear can destroy them, while the spawned GameObjects stay
 * parented in the scene hierarchy.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.TextureManagement;
using UnityEngine;
using UnityEngine.Rendering;

namespace Synotia.JediArena.Runtime.Management.MapManagement
{
  /// <summary>
  /// Раскладывает surface sprites по поверхностям экземпляра карты.
  /// Свойства `surface_sprites_N` (JSON-список определений) и `blend_texture_N`, N — слот поверхности.
  /// Для каждого определения спрайты случайно распределяются по треугольникам с нормалью,
  /// смотрящей вверх, и сливаются в один меш (не больше 6000 квадов) с материалом на шейдере
  /// `JK2/SurfaceSprite`. Созданные меши и материалы освобождает Clear().
  /// </summary>
  public class MapSurfaceSpriteApplier
  {
    public void ApplySprites( GameObject mapInstance )
    {
      // A null map returns silently, without the warning or summary log.
      if( mapInstance == null )
        return;

      // Both the texture service and the shader are needed before any renderer is touched; if
      // either is missing, one warning is logged and the whole map is skipped.
      TextureManager textureManager = ServiceLocator.Get<TextureManager>();
      Shader shader = Shader.Find( k_ShaderName );
      if( textureManager == null || shader == null )
      {
        Debug.LogWarning( "[MapSurfaceSpriteApplier] TextureManager or shader '" + k_ShaderName + "' missing — no surface sprites." );
        return;
      }

      int spriteCount = 0;
      int surfaceCount = 0;
      // Passing true includes renderers on inactive objects, but disabled renderers are filtered
      // out just below.
      foreach( Renderer renderer in mapInstance.GetComponentsInChildren<Renderer>( true ) )
      {
        // A renderer qualifies only if it is enabled and its own GameObject carries both a
        // Ghoul2Meta and a MeshFilter with a mesh.
        if( !renderer.enabled
         || !renderer.TryGetComponent( out Ghoul2Meta meta )
         || !renderer.TryGetComponent( out MeshFilter meshFilter )
         || meshFilter.sharedMesh == null )
          continue;

        // Slots are probed by name, so slot 3 reads "surface_sprites_3", and gaps between slots
        // are allowed.
        for( int slot = 0; slot < k_MaxSlots; slot++ )
        {
          string spritesKey = k_SpritesPrefix + slot;
          if( !meta.HasProperty( spritesKey ) )
            continue;

          // A null result (empty, invalid or literal null JSON) skips the slot without counting it
          // as a surface.
          List<SurfaceSpriteDefinition> definitions = ParseDefinitions( meta.GetString( spritesKey, "" ), renderer.name );
          if( definitions == null )
            continue;

          // Only the presence of the blend property matters, and it has an effect only when the
          // mesh has matching vertex colors.
          bool hasBlendLayer = meta.HasProperty( k_BlendTexturePrefix + slot );
          foreach( SurfaceSpriteDefinition definition in definitions )
            spriteCount += BuildSpriteMesh( renderer, meshFilter.sharedMesh, slot, definition, hasBlendLayer, textureManager, shader );

          // The slot is counted even when every definition in it produced zero sprites.
          surfaceCount++;
        }
      }

      Debug.Log( $"[MapSurfaceSpriteApplier] {spriteCount} surface sprites on {surfaceCount} surfaces." );
    }

    /// <summary>
    /// Destroy is deferred to the end of the frame; the null checks skip objects that Unity already
    /// reports as destroyed, and clearing the lists stops a later call from touching them again.
    /// </summary>
    public void Clear()
    {
      foreach( Mesh mesh in m_Meshes )
      {
        if( mesh != null )
          UnityEngine.Object.Destroy( mesh );
      }
      foreach( Material material in m_Materials )
      {
        if( material != null )
          UnityEngine.Object.Destroy( material );
      }
      m_Meshes.Clear();
      m_Materials.Clear();
    }

    /// <summary>
    /// Only JsonException is caught here, so any other exception propagates into ApplySprites; an
    /// empty JSON array yields an empty list, which still counts as a surface.
    /// </summary>
    private static List<SurfaceSpriteDefinition> ParseDefinitions( string json, string surfaceName )
    {
      if( string.IsNullOrEmpty( json ) )
        return null;

      try
      {
        return JsonConvert.DeserializeObject<List<SurfaceSpriteDefinition>>( json );
      }
      catch( JsonException exception )
      {
        Debug.LogWarning( $"[MapSurfaceSpriteApplier] Invalid surface_sprites JSON on '{surfaceName}': {exception.Message}" );
        return null;
      }
    }

    private int BuildSpriteMesh( Renderer renderer, Mesh sourceMesh, int slot,
                                 SurfaceSpriteDefinition definition, bool hasBlendLayer,
                                 TextureManager textureManager, Shader shader )
    {
      // Non-positive density or size is rejected here, and this guard also keeps the squared
      // spacing used as a divisor later from being zero.
      if( definition.Density <= 0.0f
       || definition.Width <= 0.0f || definition.Height <= 0.0f
       || string.IsNullOrEmpty( definition.Texture ) )
        return 0;

      Texture texture = ResolveTexture( definition.Texture, textureManager );
      if( texture == null )
      {
        Debug.LogWarning( $"[MapSurfaceSpriteApplier] Sprite texture '{definition.Texture}' not found ('{renderer.name}')." );
        return 0;
      }

      // The slot picks the submesh, falling back to submesh 0 when the slot is out of range, so
      // slot 2 on a mesh with one submesh samples submesh 0.
      int subMeshIndex = slot < sourceMesh.subMeshCount ? slot : 0;
      // Unity's mesh array getters return copies, so they are read once here rather than inside
      // the triangle loop.
      Vector3[] sourceVertices = sourceMesh.vertices;
      Color32[] sourceColors = sourceMesh.colors32;
      int[] triangles = sourceMesh.GetTriangles( subMeshIndex );
      Matrix4x4 localToWorld = renderer.transform.localToWorldMatrix;
      // Vertex colors are used only when there is exactly one per vertex; otherwise every sprite
      // is white.
      bool hasColors = sourceColors != null && sourceColors.Length == sourceVertices.Length;

      // The seed mixes the renderer name, slot and texture, so the same inputs repeat the same
      // scatter within a run.
      System.Random random = new System.Random( renderer.name.GetHashCode() ^ slot ^ definition.Texture.GetHashCode() );
      // density — шаг между спрайтами в юнитах, на один спрайт приходится площадь шаг²
      float spriteSpacing = definition.Density * k_UnitScale;
      float unitsPerSpriteSqr = spriteSpacing * spriteSpacing;
      float baseWidth = definition.Width * k_UnitScale;
      float baseHeight = definition.Height * k_UnitScale;
      // Variance is optional; a missing list or a missing entry means no random size growth on
      // that axis.
      float varianceX = definition.Variance is { Count: > 0 } ? definition.Variance[0] : 0.0f;
      float varianceY = definition.Variance is { Count: > 1 } ? definition.Variance[1] : 0.0f;

      SpriteMeshBuilder builder = new SpriteMeshBuilder( k_MaxSpritesPerMesh );
      // Once the cap is reached, the remaining triangles are not visited, so sprites stop at the
      // triangles that come earliest in the index buffer.
      for( int index = 0; index < triangles.Length && builder.SpriteCount < k_MaxSpritesPerMesh; index += 3 )
      {
        int i0 = triangles[index];
        int i1 = triangles[index + 1];
        int i2 = triangles[index + 2];
        Vector3 p0 = localToWorld.MultiplyPoint3x4( sourceVertices[i0] );
        Vector3 p1 = localToWorld.MultiplyPoint3x4( sourceVertices[i1] );
        Vector3 p2 = localToWorld.MultiplyPoint3x4( sourceVertices[i2] );

        // Вырожденные и слишком крутые треугольники пропускаются.
        Vector3 cross = Vector3.Cross( p1 - p0, p2 - p0 );
        // The cross product's length is twice the triangle area, in world units after the
        // transform.
        float area = cross.magnitude * 0.5f;
        if( area < 1e-5f )
          continue;
        // Dividing by the cross length yields a unit normal, and its y test keeps faces at most
        // 60° from up; a face wound so that its normal points down fails the test.
        Vector3 normal = cross / ( area * 2.0f );
        if( normal.y < k_MinFaceNormalY )
          continue;

        // Without colors, color1 and color2 reuse color0, so the interpolation stays white.
        Color32 color0 = hasColors ? sourceColors[i0] : new Color32( 255, 255, 255, 255 );
        Color32 color1 = hasColors ? sourceColors[i1] : color0;
        Color32 color2 = hasColors ? sourceColors[i2] : color0;

        // Слой смешивания: чем больше альфа вершин, тем меньше спрайтов (альфа 255 => множитель 0).
        float fade = 1.0f;
        if( hasBlendLayer && hasColors )
          fade = 1.0f - ( color0.a + color1.a + color2.a ) / ( 3.0f * 255.0f );

        // Worked case: density 32 gives a spacing of 0.8128 m and 0.661 m² per sprite, so a 2 m²
        // triangle expects 3.03 sprites, which becomes 3 plus a fourth with probability 0.03.
        float expected = area / unitsPerSpriteSqr * fade;
        int count = Mathf.FloorToInt( expected );
        if( random.NextDouble() < expected - count )
          count++;

        for( int spriteIndex = 0; spriteIndex < count && builder.SpriteCount < k_MaxSpritesPerMesh; spriteIndex++ )
        {
          // Reflecting r0 and r1 when their sum exceeds 1 keeps the barycentric point inside the
          // triangle and evenly spread across it.
          float r0 = (float)random.NextDouble();
          float r1 = (float)random.NextDouble();
          if( r0 + r1 > 1.0f )
          {
            r0 = 1.0f - r0;
            r1 = 1.0f - r1;
          }
          float r2 = 1.0f - r0 - r1;

          Vector3 position = p0 * r2 + p1 * r0 + p2 * r1;
          // The byte casts truncate the interpolated color, and alpha is forced to 255, so the
          // blend alpha never reaches the sprite color.
          Color32 color = new Color32(
            (byte)( color0.r * r2 + color1.r * r0 + color2.r * r1 ),
            (byte)( color0.g * r2 + color1.g * r0 + color2.g * r1 ),
            (byte)( color0.b * r2 + color1.b * r0 + color2.b * r1 ),
            (byte)255 );

          // Variance only enlarges sprites: with a variance of 0.4, the width ranges from 1.0 to
          // 1.2 times the base width.
          float width = baseWidth * ( 1.0f + (float)random.NextDouble() * varianceX * 0.5f );
          float height = baseHeight * ( 1.0f + (float)random.NextDouble() * varianceY * 0.5f );
          // A negative height makes the UV1 offsets run downward from the root point.
          if( definition.HangDown )
            height = -height;

          builder.AddSprite( position, normal, width, height, color );
        }
      }

      // A definition with no placed sprites creates no mesh, material or GameObject.
      if( builder.SpriteCount == 0 )
        return 0;

      Mesh mesh = builder.ToMesh( $"SurfaceSprites_{renderer.name}_{slot}" );
      m_Meshes.Add( mesh );

      Material material = new Material( shader ) { name = "Sprite_" + definition.Texture };
      material.SetTexture( s_BaseMapId, texture );
      material.SetFloat( s_LightBlendId, k_SpriteLightBlend );
      // Worked case: FadeDist 1000 with FadeScale and FadeMax unset gives a fade start of 25.4 m
      // and an end of 1000 × 1.5 × 0.0254 = 38.1 m; the Max then keeps the end at least 0.5 beyond
      // the start.
      float fadeScale = definition.FadeScale > 0.0f ? definition.FadeScale : 1.0f;
      float fadeStart = definition.FadeDist * k_UnitScale * fadeScale;
      float fadeEnd = ( definition.FadeMax > 0.0f ? definition.FadeMax : definition.FadeDist * k_DefaultFadeMaxFactor ) * k_UnitScale * fadeScale;
      material.SetFloat( s_FadeDistId, fadeStart );
      material.SetFloat( s_FadeMaxId, Mathf.Max( fadeEnd, fadeStart + 0.5f ) );
      material.SetFloat( s_WindId, definition.Wind );
      material.SetFloat( s_WindIdleId, definition.WindIdle );
      // Either the FaceUp flag or a "flattened" type turns on the face-up shader variant.
      if( definition.FaceUp || definition.Type == "flattened" )
        material.EnableKeyword( "_SPRITE_FACEUP" );
      m_Materials.Add( material );

      // Вершины меша уже в мировых координатах: объект создаётся в начале координат
      // и вешается на корень карты с сохранением мирового положения.
      GameObject spritesObject = new GameObject( mesh.name );
      // Passing true keeps the world position, and the copied layer lets the sprites follow the
      // same camera culling as their surface.
      spritesObject.transform.SetParent( renderer.transform.root, true );
      spritesObject.layer = renderer.gameObject.layer;
      MeshFilter spriteMeshFilter = spritesObject.AddComponent<MeshFilter>();
      spriteMeshFilter.sharedMesh = mesh;
      MeshRenderer spriteMeshRenderer = spritesObject.AddComponent<MeshRenderer>();
      spriteMeshRenderer.sharedMaterial = material;
      // Sprites cast no shadows but still receive them, and probe sampling is turned off.
      spriteMeshRenderer.shadowCastingMode = ShadowCastingMode.Off;
      spriteMeshRenderer.receiveShadows = true;
      spriteMeshRenderer.lightProbeUsage = LightProbeUsage.Off;
      spriteMeshRenderer.reflectionProbeUsage = ReflectionProbeUsage.Off;

      return builder.SpriteCount;
    }

    /// <summary>
    /// The key is looked up directly, then as an alias; a direct texture is preferred, with the
    /// material's main texture as the fallback.
    /// </summary>
    private static Texture ResolveTexture( string key, TextureManager textureManager )
    {
      TextureData data = textureManager.GetTextureData( key ) ?? textureManager.GetTextureDataByAlias( key );
      if( data == null || !data.IsValid() )
        return null;
      if( data.HasTexture() )
        return data.Texture;
      return data.HasMaterial() ? data.Material.mainTexture : null;
    }

    /// <summary>
    /// Собирает один меш из квадов: 4 вершины каждого спрайта делят position, normal и color,
    /// а смещения углов (± w/2, 0..h от корня) лежат в UV1 — по ним шейдер строит квад.
    /// </summary>
    private sealed class SpriteMeshBuilder
    {
      /// <summary>
      /// SpriteCount counts quads, and the caller compares it against its own cap.
      /// </summary>
      public int SpriteCount { get; private set; }

      /// <summary>
      /// The capacity only preallocates the lists; AddSprite never checks it, so the caller must
      /// enforce the limit.
      /// </summary>
      public SpriteMeshBuilder( int capacity )
      {
        int vertexCapacity = capacity * 4;
        m_Positions = new List<Vector3>( vertexCapacity );
        m_Normals = new List<Vector3>( vertexCapacity );
        m_Uvs = new List<Vector2>( vertexCapacity );
        m_Offsets = new List<Vector2>( vertexCapacity );
        m_Colors = new List<Color32>( vertexCapacity );
        m_Indices = new List<int>( capacity * 6 );
      }

      /// <summary>
      /// All four vertices share one position, and only UV0 and the UV1 offset tell the corners
      /// apart.
      /// </summary>
      public void AddSprite( Vector3 position, Vector3 normal, float width, float height, Color32 color )
      {
        int baseIndex = m_Positions.Count;
        float halfWidth = width * 0.5f;
        // оффсет: x — ±w/2, y — 0..h от корня спрайта
        AddVertex( position, normal, new Vector2( 0.0f, 0.0f ), new Vector2( -halfWidth, 0.0f ), color );
        AddVertex( position, normal, new Vector2( 1.0f, 0.0f ), new Vector2( halfWidth, 0.0f ), color );
        AddVertex( position, normal, new Vector2( 1.0f, 1.0f ), new Vector2( halfWidth, height ), color );
        AddVertex( position, normal, new Vector2( 0.0f, 1.0f ), new Vector2( -halfWidth, height ), color );
        // The two triangles share the diagonal from corner 0 to corner 2.
        m_Indices.Add( baseIndex );
        m_Indices.Add( baseIndex + 2 );
        m_Indices.Add( baseIndex + 1 );
        m_Indices.Add( baseIndex );
        m_Indices.Add( baseIndex + 3 );
        m_Indices.Add( baseIndex + 2 );
        SpriteCount++;
      }

      private void AddVertex( Vector3 position, Vector3 normal, Vector2 uv, Vector2 offset, Color32 color )
      {
        m_Positions.Add( position );
        m_Normals.Add( normal );
        m_Uvs.Add( uv );
        m_Offsets.Add( offset );
        m_Colors.Add( color );
      }

      public Mesh ToMesh( string name )
      {
        // 32-bit indices lift the 65535-vertex limit that 16-bit indices impose.
        Mesh mesh = new Mesh { name = name, indexFormat = IndexFormat.UInt32 };
        mesh.SetVertices( m_Positions );
        mesh.SetNormals( m_Normals );
        mesh.SetUVs( 0, m_Uvs );
        mesh.SetUVs( 1, m_Offsets );
        mesh.SetColors( m_Colors );
        // Bounds calculation is skipped here because RecalculateBounds runs on the next line.
        mesh.SetTriangles( m_Indices, 0, false );
        mesh.RecalculateBounds();

        // Углы квадов строит шейдер, поэтому границы расширяются на наибольшее смещение,
        // чтобы спрайты на краях не отсекались.
        Bounds bounds = mesh.bounds;
        float maxOffsetSide = 0.0f;
        foreach( Vector2 offset in m_Offsets )
          maxOffsetSide = Mathf.Max( maxOffsetSide, Mathf.Abs( offset.x ), Mathf.Abs( offset.y ) );
        // Expand grows the total size, so a largest offset of 0.5 gives an amount of 2 and one
        // meter of padding on each side.
        bounds.Expand( maxOffsetSide * 2.0f + 1.0f );
        mesh.bounds = bounds;

        // Passing true frees the CPU copy, so the mesh data cannot be read back from script
        // afterwards.
        mesh.UploadMeshData( true );
        return mesh;
      }

      /// <summary>
      /// These lists run in parallel: index i in each one describes the same vertex.
      /// </summary>
      private readonly List<Vector3> m_Positions;
      private readonly List<Vector3> m_Normals;
      private readonly List<Vector2> m_Uvs;
      private readonly List<Vector2> m_Offsets;
      private readonly List<Color32> m_Colors;
      private readonly List<int> m_Indices;
    }

    private const string k_SpritesPrefix = "surface_sprites_";
    private const string k_BlendTexturePrefix = "blend_texture_";
    private const string k_ShaderName = "JK2/SurfaceSprite";
    /// <summary>
    /// Only slots 0 through 31 are probed on each renderer.
    /// </summary>
    private const int k_MaxSlots = 32;
    private const float k_UnitScale = 0.0254f; // юниты 2.54 см => метры Unity
    private const int k_MaxSpritesPerMesh = 6000;
    private const float k_MinFaceNormalY = 0.5f; // склоны до 60°
    private const float k_DefaultFadeMaxFactor = 1.5f; // конец затухания без fade_max
    /// <summary>
    /// Passed to the shader's _LightBlend property on every sprite material.
    /// </summary>
    private const float k_SpriteLightBlend = 0.7f;

    /// <summary>
    /// Property IDs are resolved once per type load instead of on every material setup.
    /// </summary>
    private static readonly int s_BaseMapId = Shader.PropertyToID( "_BaseMap" );
    private static readonly int s_LightBlendId = Shader.PropertyToID( "_LightBlend" );
    private static readonly int s_FadeDistId = Shader.PropertyToID( "_FadeDist" );
    private static readonly int s_FadeMaxId = Shader.PropertyToID( "_FadeMax" );
    private static readonly int s_WindId = Shader.PropertyToID( "_Wind" );
    private static readonly int s_WindIdleId = Shader.PropertyToID( "_WindIdle" );

    /// <summary>
    /// These lists hold every mesh and material made since the last Clear, and Clear is the only
    /// place that destroys them.
    /// </summary>
    private readonly List<Mesh> m_Meshes = new List<Mesh>();
    private readonly List<Material> m_Materials = new List<Material>();
  }
}
