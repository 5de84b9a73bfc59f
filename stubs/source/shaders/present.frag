// Stand-in shader of the stand-in source tree: copied to build/release/shaders by its CMakeLists.
#version 450
layout(location = 0) in vec2 uv;
layout(location = 0) out vec4 color;
layout(binding = 0) uniform sampler2D frame;
void main() { color = texture(frame, uv); }
