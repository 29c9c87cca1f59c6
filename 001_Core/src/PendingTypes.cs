// Temporary, for the build while the work is shared out: each block goes when its real types land.
// Nothing may remain here at the end. Keep the separator lines between blocks.

// ---- recognition
// ---- licensing
// ---- feedback
// ---- about, shortcuts
// ---- document view
// ---- home view
// ---- AI
// ---- end
